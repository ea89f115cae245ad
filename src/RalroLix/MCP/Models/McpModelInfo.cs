/*
 * The read-only answers of the MCP tools: project, level, element, parameter, view, room, floor and
 * family-type descriptions, the element query and the material takeoff. Lengths are in metres and
 * areas in square metres, as the tools convert them. Lists start empty because the tools add to
 * them.
 */
using System.Collections.Generic;

namespace RalroLix.MCP.Models
{
    public class McpProjectInfo
    {
        public bool Success { get; set; }
        public string ProjectTitle { get; set; }
        public string ProjectName { get; set; }
        public string ProjectNumber { get; set; }
        public string FilePath { get; set; }
        public string ActiveViewName { get; set; }
        public string ActiveViewType { get; set; }
        public string RevitVersion { get; set; }
        public string BuildingName { get; set; }
        public string OrganizationName { get; set; }
        public string ClientName { get; set; }
        public string ProjectAddress { get; set; }
        public string IssueDate { get; set; }
        public string ProjectStatus { get; set; }
        public string UnitSystem { get; set; }
        public bool IsWorkshared { get; set; }
        public List<string> Phases { get; set; } = new List<string>();
        public List<McpLevelInfo> Levels { get; set; } = new List<McpLevelInfo>();
    }

    public class McpLevelInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public double ElevationFeet { get; set; }
        public double ElevationMeters { get; set; }
        public string ElevationFormatted { get; set; }
    }

    public class McpElementSummary
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string LevelName { get; set; } = "";
        public string FamilyName { get; set; } = "";
        public string TypeName { get; set; } = "";
        public Dictionary<string, string> KeyParameters { get; set; } = new Dictionary<string, string>();
    }

    public class McpElementDetails
    {
        public bool Success { get; set; }
        public long Id { get; set; }
        public long TypeId { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string LevelName { get; set; } = "";
        public string FamilyName { get; set; } = "";
        public string TypeName { get; set; } = "";
        public List<McpParameterInfo> TypeParameters { get; set; } = new List<McpParameterInfo>();
        public List<McpParameterInfo> Parameters { get; set; } = new List<McpParameterInfo>();
    }

    public class McpParameterInfo
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string StorageType { get; set; }
        public string Group { get; set; }
        public bool IsReadOnly { get; set; }
    }

    public class McpViewInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string ViewType { get; set; }
        public string LevelName { get; set; }
        public string SheetNumber { get; set; }
        public string SheetName { get; set; }
        public int Scale { get; set; }
        public bool IsTemplate { get; set; }
        public bool IsOnSheet { get; set; }
        public bool CropBoxActive { get; set; }
    }

    public class McpRoomInfo
    {
        public long Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string LevelName { get; set; }
        public string Department { get; set; }
        public string Occupancy { get; set; }
        public string Phase { get; set; }
        public string FloorFinish { get; set; }
        public string BaseFinish { get; set; }
        public string CeilingFinish { get; set; }
        public string WallFinish { get; set; }
        public string Comments { get; set; }
        public double AreaSqm { get; set; }
        public double PerimeterM { get; set; }
        public double UnboundedHeightMeters { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double CenterZ { get; set; }
    }

    public class McpFloorInfo
    {
        public long Id { get; set; }
        public string TypeName { get; set; }
        public string LevelName { get; set; }
        public double AreaSqm { get; set; }
        public double ElevationOffsetM { get; set; }
        public double ThicknessMeters { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public bool IsStructural { get; set; }
        public List<string> Materials { get; set; } = new List<string>();
    }

    public class McpFamilyTypeInfo
    {
        public long Id { get; set; }
        public string FamilyName { get; set; }
        public string TypeName { get; set; }
        public string Category { get; set; }
    }

    /// <summary>One parameter condition of an element query, read from the tool's arguments.</summary>
    public class McpParameterFilter
    {
        public string Name { get; set; }
        /// <summary>equals, contains, not_equals, gt, lt, ge or le; null means equals.</summary>
        public string Operator { get; set; }
        public object Value { get; set; }
    }

    public class McpQueryResult
    {
        public int TotalMatches { get; set; }
        public List<McpQueryResultItem> Elements { get; set; } = new List<McpQueryResultItem>();
    }

    public class McpQueryResultItem
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string TypeName { get; set; }
        public string LevelName { get; set; }
        public Dictionary<string, string> MatchedParameters { get; set; } = new Dictionary<string, string>();
    }

    public class McpMaterialTakeoffResult
    {
        public int TotalMaterialsCount { get; set; }
        public List<McpMaterialTakeoffItem> Materials { get; set; } = new List<McpMaterialTakeoffItem>();
    }

    public class McpMaterialTakeoffItem
    {
        public long MaterialId { get; set; }
        public string MaterialName { get; set; }
        public string Category { get; set; }
        public double TotalAreaSqm { get; set; }
        public double TotalVolumeCum { get; set; }
        public double UnitCost { get; set; }
        public double TotalEstimatedCost { get; set; }
        public int ElementCount { get; set; }
        public List<long> SampleElementIds { get; set; } = new List<long>();
    }
}
