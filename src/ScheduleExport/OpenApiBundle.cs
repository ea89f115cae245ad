/*
 * The immutable pieces from which CurtainWallBuilder.CreateBundle assembles the OpenAPI description
 * served at /api/mcp/instances. Each class takes its values in order through one constructor and
 * serialises under the OpenAPI member name that its place in the document calls for.
 */
using Newtonsoft.Json;

namespace ScheduleExport
{
    /// <summary>The document root: openapi version, info, servers and paths.</summary>
    public sealed class OpenApiDocument<TOpenApi, TInfo, TServers, TPaths>
    {
        public OpenApiDocument(TOpenApi openapi, TInfo info, TServers servers, TPaths paths)
        {
            OpenApi = openapi; Info = info; Servers = servers; Paths = paths;
        }
        [JsonProperty("openapi")] public TOpenApi OpenApi { get; }
        [JsonProperty("info")] public TInfo Info { get; }
        [JsonProperty("servers")] public TServers Servers { get; }
        [JsonProperty("paths")] public TPaths Paths { get; }
    }

    /// <summary>The info object: title, description and version.</summary>
    public sealed class ServerDescriptor<TTitle, TDescription, TVersion>
    {
        public ServerDescriptor(TTitle title, TDescription description, TVersion version)
        {
            Title = title; Description = description; Version = version;
        }
        [JsonProperty("title")] public TTitle Title { get; }
        [JsonProperty("description")] public TDescription Description { get; }
        [JsonProperty("version")] public TVersion Version { get; }
    }

    /// <summary>One server entry: its url and a description.</summary>
    public sealed class LinkInfo<TUrl, TDescription>
    {
        public LinkInfo(TUrl url, TDescription description)
        {
            Url = url; Description = description;
        }
        [JsonProperty("url")] public TUrl Url { get; }
        [JsonProperty("description")] public TDescription Description { get; }
    }

    /// <summary>A path item holding a GET operation.</summary>
    public sealed class GetOperation<TOperation>
    {
        public GetOperation(TOperation get) { Get = get; }
        [JsonProperty("get")] public TOperation Get { get; }
    }

    /// <summary>A path item holding a POST operation.</summary>
    public sealed class PostBox<TOperation>
    {
        public PostBox(TOperation post) { Post = post; }
        [JsonProperty("post")] public TOperation Post { get; }
    }

    /// <summary>An operation with a summary and its responses.</summary>
    public sealed class OperationDetails<TSummary, TResponses>
    {
        public OperationDetails(TSummary summary, TResponses responses)
        {
            Summary = summary; Responses = responses;
        }
        [JsonProperty("summary")] public TSummary Summary { get; }
        [JsonProperty("responses")] public TResponses Responses { get; }
    }

    /// <summary>An operation with a summary, its parameters and its responses.</summary>
    public sealed class OperationDocument<TSummary, TParameters, TResponses>
    {
        public OperationDocument(TSummary summary, TParameters parameters, TResponses responses)
        {
            Summary = summary; Parameters = parameters; Responses = responses;
        }
        [JsonProperty("summary")] public TSummary Summary { get; }
        [JsonProperty("parameters")] public TParameters Parameters { get; }
        [JsonProperty("responses")] public TResponses Responses { get; }
    }

    /// <summary>An operation with a summary, a description and its responses.</summary>
    public sealed class OperationSummary<TSummary, TDescription, TResponses>
    {
        public OperationSummary(TSummary summary, TDescription description, TResponses responses)
        {
            Summary = summary; Description = description; Responses = responses;
        }
        [JsonProperty("summary")] public TSummary Summary { get; }
        [JsonProperty("description")] public TDescription Description { get; }
        [JsonProperty("responses")] public TResponses Responses { get; }
    }

    /// <summary>One operation parameter: name, location, whether required, and schema.</summary>
    public sealed class ApiParameter<TName, TIn, TRequired, TSchema>
    {
        public ApiParameter(TName name, TIn @in, TRequired required, TSchema schema)
        {
            Name = name; In = @in; Required = required; Schema = schema;
        }
        [JsonProperty("name")] public TName Name { get; }
        [JsonProperty("in")] public TIn In { get; }
        [JsonProperty("required")] public TRequired Required { get; }
        [JsonProperty("schema")] public TSchema Schema { get; }
    }

    /// <summary>The responses object with its one "200" entry.</summary>
    public sealed class ValueBox<TResponse>
    {
        public ValueBox(TResponse ok) { Ok = ok; }
        [JsonProperty("200")] public TResponse Ok { get; }
    }

    /// <summary>A response object holding its description.</summary>
    public sealed class DescriptionBox<TDescription>
    {
        public DescriptionBox(TDescription description) { Description = description; }
        [JsonProperty("description")] public TDescription Description { get; }
    }

    /// <summary>A schema object holding its type.</summary>
    public sealed class TypeBox<TType>
    {
        public TypeBox(TType type) { Type = type; }
        [JsonProperty("type")] public TType Type { get; }
    }
}
