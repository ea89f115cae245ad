// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Revit's enums the add-in names. Where the numbers are known they are Revit's; casts from int round-trip.
using System;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6,
        ProjectBrowser = 7, Legend = 11, SystemBrowser = 12,
        EngineeringPlan = 115, AreaPlan = 116, Section = 117, Detail = 118, Internal = 214
    }

    public enum ViewFamily
    {
        Invalid = 0, Schedule = 4,
        StructuralPlan = 10, Elevation, Section, Detail, FloorPlan, CeilingPlan,
        AreaPlan, Sheet = 18, Legend
    }

    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }
    public enum DisplayStyle { Undefined = 0, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 5 }
    public enum ViewDuplicateOption { Duplicate = 0, AsDependent = 1, WithDetailing = 2 }
    public enum PlanViewPlane { TopClipPlane = 0, CutPlane = 1, BottomClipPlane = 2, UnderlayBottom = 3, ViewDepthPlane = 4 }

    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 4 }
    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }
    public enum WallLocationLine { WallCenterline = 0, CoreCenterline = 1, FinishFaceExterior = 2, FinishFaceInterior = 3, CoreExterior = 4, CoreInterior = 5 }
    public enum WallSide { Exterior = 0, Interior = 1 }
    /// <summary>
    /// Revit's WallFunction also has Foundation, Retaining, Soffit and Coreshaft, which are missing
    /// here.
    /// </summary>
    public enum WallFunction { Interior = 0, Exterior = 1 }
    public enum ShellLayerType { Exterior = 0, Interior = 1 }
    public enum MaterialFunctionAssignment { None = 0, Structure = 1, Finish1 = 4, Finish2 = 5, Membrane = 100 }
    public enum DistanceMeasuredFrom { Base = 0, Top = 1 }
    public enum WallSweepType { Sweep = 0 }
    public enum FillPatternTarget { Drafting = 0, Model = 1 }
    public enum DimensionStyleType { Linear = 0 }
    public enum DimensionShape { Unknown = -1, Linear = 0 }
    public enum ElementReferenceType { REFERENCE_TYPE_NONE = 0, REFERENCE_TYPE_LINEAR = 1, REFERENCE_TYPE_SURFACE = 2 }
    public enum SetComparisonResult { Disjoint = 32, Overlap = 64 }
    public enum SpatialElementBoundaryLocation { Finish = 0, Center = 1, CoreBoundary = 2 }
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5 }
    public enum FailureSeverity { None = 0, Warning = 1, Error = 2 }
    public enum FailureProcessingResult { Continue = 0, ProceedWithRollBack = 1 }
    public enum DisplayUnit { IMPERIAL = 0, METRIC = 1 }
    public enum UnitSystem { Imperial = 0, Metric = 1 }

    // Schedules
    public enum ScheduleFieldType { Instance = 0, ElementType = 1, Count = 2, Room = 6, ProjectInfo = 9, Material = 10, Space = 15 }
    public enum ScheduleHorizontalAlignment { Left = 0, Center = 1, Right = 2 }
    public enum ScheduleFieldDisplayType { Standard = 0, Totals = 1 }
    public enum ScheduleSortOrder { Ascending = 0, Descending = 1 }
    public enum ScheduleFilterType { Equal = 0, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, Contains, NotContains, BeginsWith, NotBeginsWith, EndsWith, NotEndsWith, HasValue = 13, HasNoValue }
    public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2 }
    public enum ExportColumnHeaders { None = 0, OneRow = 1 }
    public enum ExportTextQualifier { None = 0, Quote = 1, DoubleQuote = 2 }

    // Export and print
    public enum ExportRange { CurrentView = 0, SetOfViews = 2 }
    /// <summary>
    /// Revit also defines JPEGMedium and JPEGSmart, which this stub leaves out.
    /// </summary>
    public enum ImageFileType { BMP = 0, JPEGLossless = 1, PNG = 4, TARGA = 5, TIFF = 6 }
    public enum ImageResolution { DPI_72 = 0, DPI_150 = 1, DPI_300 = 2, DPI_600 = 3 }
    public enum ZoomFitType { FitToPage = 0, Zoom = 1 }
    public enum FitDirectionType { Horizontal = 0, Vertical = 1 }
    public enum ACADVersion { Default = 0, R2007 = 3, R2010 = 4, R2013 = 5, R2018 = 6 }
    public enum ExportColorMode { IndexColors = 0, TrueColor = 1 }
    public enum ExportPaperFormat
    {
        Default = 0, ISO_A0, ISO_A1, ISO_A2, ISO_A3, ISO_A4, ISO_B1 = 7, ISO_B2, ISO_B3, ISO_B4,
        ANSI_A = 12, ANSI_B, ANSI_C, ANSI_D, ANSI_E, ARCH_A, ARCH_B, ARCH_C, ARCH_D, ARCH_E, ARCH_E1, ARCH_E2, ARCH_E3
    }
    public enum PageOrientationType { Portrait = 0, Landscape = 1, Auto = 2 }
    public enum ColorDepthType { BlackLine = 0, GrayScale = 1, Color = 2 }
    public enum RasterQualityType { Low = 0, Medium = 1, High = 2, Presentation = 3 }
    public enum PaperPlacementType { Center = 0, LowerLeft = 1 }
    public enum ZoomType { FitToPage = 0, Zoom = 1 }
    public enum DWFImageFormat { Lossless = 0, Lossy = 1 }

}

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// Revit's StructuralType also names Brace, Footing and UnknownFraming. This stub leaves them
    /// out, so those values have no name here.
    /// </summary>
    public enum StructuralType { NonStructural = 0, Beam = 1, Column = 3 }
}

namespace Autodesk.Revit.Attributes
{
    /// <summary>
    /// Revit's TransactionMode also has ReadOnly, which this stub does not define.
    /// </summary>
    public enum TransactionMode { Manual = 1 }
    public enum RegenerationOption { Manual = 1 }
}
