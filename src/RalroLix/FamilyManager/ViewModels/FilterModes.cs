/*
 * List filters of the compare dialog and of the project audit page (parsed from their names).
 */
namespace RalroLix.FamilyManager.ViewModels
{
    public enum CompareFilterMode { All, Diff, OnlyInA, OnlyInB, Same }

    public enum AuditFilterMode { All, IssuesOnly, MissingFromLibrary, OutdatedFamilies, ProjectDuplicates, LowHealth, Unused, Used, Deprecated }
}
