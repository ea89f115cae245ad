/*
 * Settings of a lintel creation run over openings. The lengths named ...Mm are in the project's
 * length unit (UnitSymbol); ToFeet and FromFeet convert with that unit's factor.
 */
namespace RalroLix.Lintels.Models
{
    public enum LintelScope
    {
        CurrentSelection,
        CurrentView,
        EntireProject
    }

    /// <summary>Where the lintel top goes: above the opening head, or at a height above the level.</summary>
    public enum LintelPlacementOption
    {
        AboveOpening,
        CustomHeight
    }

    public class LintelSettingsModel
    {
        public LintelScope Scope { get; set; } = LintelScope.EntireProject;
        public bool IncludeDoors { get; set; } = true;
        public bool IncludeWindows { get; set; } = true;
        public bool IncludeWallOpenings { get; set; } = true;
        public bool SkipExistingLintels { get; set; } = true;
        public bool AutoJoinGeometry { get; set; } = true;
        public LintelPlacementOption Placement { get; set; } = LintelPlacementOption.AboveOpening;
        public double VerticalOffsetMm { get; set; }
        public double CustomHeightMm { get; set; } = 2100;
        public double BearingLengthMm { get; set; } = 200;
        /// <summary>"Family : Type" of the framing type to place, as LintelsCreator.GetFamilyTypeNames lists it.</summary>
        public string SelectedBeamType { get; set; } = string.Empty;

        public string UnitSymbol { get; set; } = "mm";
        /// <summary>Feet per project unit (millimetres by default).</summary>
        public double FactorToFeet { get; set; } = 1.0 / 304.8;

        public double ToFeet(double valueInProjectUnits) => valueInProjectUnits * FactorToFeet;
        public double FromFeet(double feet) => feet / FactorToFeet;
    }
}
