/*
 * Assembles one nested description object from text supplied by Messages and a caller-given port,
 * building fresh objects on every call with no shared state.
 */
using System.Collections.Generic;
using Licensing;
using Resources2;

namespace ScheduleExport;
public static partial class CurtainWallBuilder
{
/// <summary>
/// The port is not range-checked; it is appended to Messages.hmt() as decimal text, so 8080 yields
/// that prefix followed by "8080".
/// </summary>
public static object CreateBundle(int port){
// The dictionary holds four parameterless GetOperation entries, one GetOperation whose single
// ApiParameter passes true third, and one PostBox; its initializer calls Add, so two equal keys
// would throw ArgumentException.
return new OpenApiDocument<string,ServerDescriptor<string,string,string>,LinkInfo<string,string>[],Dictionary<string,object>>(
  Messages.iqr(),
  new ServerDescriptor<string,string,string>(Messages.iqs(),Messages.iqt(),Messages.fya()),
  new LinkInfo<string,string>[]
  {
    new(Messages.hmt()+port,Messages.iqu())
  },
  new Dictionary<string,object>
  {
    {Messages.iqv(),new GetOperation<OperationDetails<string,ValueBox<DescriptionBox<string>>>>(new(Messages.iqw(),new ValueBox<DescriptionBox<string>>(new(Messages.iqx()))))},
    {Messages.iqy(),new GetOperation<OperationDetails<string,ValueBox<DescriptionBox<string>>>>(new(Messages.iqz(),new ValueBox<DescriptionBox<string>>(new(Messages.ira()))))},
    {Messages.irb(),new GetOperation<OperationDetails<string,ValueBox<DescriptionBox<string>>>>(new(Messages.irc(),new ValueBox<DescriptionBox<string>>(new(Messages.ird()))))},
    {Messages.ire(),new GetOperation<OperationDetails<string,ValueBox<DescriptionBox<string>>>>(new(Messages.irf(),new ValueBox<DescriptionBox<string>>(new(Messages.irg()))))},
    {Messages.irh(),new GetOperation<OperationDocument<string,ApiParameter<string,string,bool,TypeBox<string>>[],ValueBox<DescriptionBox<string>>>>(new(Messages.iri(),new ApiParameter<string,string,bool,TypeBox<string>>[]{new(Messages.gon(),Messages.irj(),true,new(Messages.iem()))},new ValueBox<DescriptionBox<string>>(new(Messages.irk()))))},
    {Messages.hmu(),new PostBox<OperationSummary<string,string,ValueBox<DescriptionBox<string>>>>(new(Messages.irl(),Messages.irm(),new ValueBox<DescriptionBox<string>>(new(Messages.irn()))))}
  }
);
}
}
