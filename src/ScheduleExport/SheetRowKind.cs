/*
 * The kind of one exported sheet row. ScheduleExporter and XlsxWorkbook name two kinds
 * differently (a group heading is MainTitle to the one and GroupHeader to the other, a grand total
 * Summary and GrandTotal), so each pair names one member.
 */
namespace ScheduleExport
{
    public enum SheetRowKind
    {
        Normal = 0,
        GroupHeader = 1,
        MainTitle = GroupHeader,
        Subtotal = 2,
        GrandTotal = 3,
        Summary = GrandTotal
    }
}
