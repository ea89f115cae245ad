/*
 * The results of the MCP tools that change the model or read schedules: each carries Success and a
 * readable Message, then the ids and counts of what was made. Lists start empty because the tools
 * add to them.
 */
using System.Collections.Generic;

namespace RalroLix.MCP.Models
{
    public class McpActionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int UpdatedCount { get; set; }
        public List<long> AffectedIds { get; set; } = new List<long>();
    }

    public class McpScheduleResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Category { get; set; }
        public string Name { get; set; }
        public bool IsMaterialTakeoff { get; set; }
        public long ScheduleId { get; set; }
        public List<string> AddedFields { get; set; } = new List<string>();
        public List<string> MissingFields { get; set; } = new List<string>();
    }

    /// <summary>
    /// GetSchedulableFields sets Success only to report a failure, so a listing that ran through
    /// stands as a success.
    /// </summary>
    public class McpSchedulableFieldsResult
    {
        public bool Success { get; set; } = true;
        public string Category { get; set; }
        public bool IsMaterialTakeoff { get; set; }
        public List<McpSchedulableFieldInfo> Fields { get; set; } = new List<McpSchedulableFieldInfo>();
        public int TotalFields { get; set; }
    }

    public class McpSchedulableFieldInfo
    {
        public string Name { get; set; }
        public string FieldType { get; set; }
        public long ParameterId { get; set; }
    }

    public class McpScheduleDataResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public long ScheduleId { get; set; }
        public string Name { get; set; }
        public List<string> Headers { get; set; } = new List<string>();
        public List<List<string>> Rows { get; set; } = new List<List<string>>();
        public int TotalRows { get; set; }
    }

    public class McpGridResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public long GridId { get; set; }
        public string Name { get; set; }
    }

    public class McpImageExportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public long ViewId { get; set; }
        public string ViewName { get; set; }
        public int PixelSize { get; set; }
        public string Base64Data { get; set; }
        public string FilePath { get; set; }
    }

    public class McpDuplicateViewResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public long OriginalViewId { get; set; }
        public long NewViewId { get; set; }
        public string NewViewName { get; set; }
    }

    public class McpSheetResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public long SheetId { get; set; }
        public string SheetNumber { get; set; }
        public string SheetName { get; set; }
        public string TitleBlockName { get; set; }
    }

    public class McpPlaceViewportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public long SheetId { get; set; }
        public long ViewId { get; set; }
        public long ViewportId { get; set; }
        public bool IsSchedule { get; set; }
    }

    public class McpDimensionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public List<long> DimensionIds { get; set; } = new List<long>();
        public int DimensionsCreated { get; set; }
    }

    public class McpRoomFloorsResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public List<long> CreatedFloorIds { get; set; } = new List<long>();
        public List<string> ProcessedRooms { get; set; } = new List<string>();
        public int FloorsCreated { get; set; }
    }

    public class McpClashDetectionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string CategoryA { get; set; }
        public string CategoryB { get; set; }
        public int TotalClashes { get; set; }
        public List<McpClashItem> Clashes { get; set; } = new List<McpClashItem>();
    }

    public class McpClashItem
    {
        public long ElementAId { get; set; }
        public string ElementAName { get; set; }
        public string ElementACategory { get; set; }
        public long ElementBId { get; set; }
        public string ElementBName { get; set; }
        public string ElementBCategory { get; set; }
        public double ClashPointX { get; set; }
        public double ClashPointY { get; set; }
        public double ClashPointZ { get; set; }
        public bool IsJoined { get; set; }
    }

    public class McpCurtainWallResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public long WallId { get; set; }
        public double WallLengthMeters { get; set; }
        public double WallHeightMeters { get; set; }
        public int VerticalGridsCount { get; set; }
        public int HorizontalGridsCount { get; set; }
        public int MullionsCreatedCount { get; set; }
        public int PanelsModifiedCount { get; set; }
        public string PatternUsed { get; set; }
    }

    public class McpFormatScheduleResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public long ScheduleId { get; set; }
        public string ScheduleName { get; set; }
        public int FieldsRenamed { get; set; }
        public int FieldsReordered { get; set; }
        public int HeadersMerged { get; set; }
    }

    /// <summary>One header group to merge, read from the tool's arguments.</summary>
    public class McpMergedHeaderGroup
    {
        public int Row { get; set; }
        public int? StartColumn { get; set; }
        public int? EndColumn { get; set; }
        public List<string> Fields { get; set; }
        public string Title { get; set; }
    }

    public class McpScriptExecutionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ReturnValue { get; set; }
        public string Output { get; set; }
        public double ExecutionTimeMs { get; set; }
        public List<string> CompilationErrors { get; set; } = new List<string>();
    }

    public class McpRoomFurnishResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public long RoomId { get; set; }
        public string RoomName { get; set; }
        public string RoomType { get; set; }
        public int FurnitureCount { get; set; }
        public List<McpPlacedFurnitureItem> PlacedItems { get; set; } = new List<McpPlacedFurnitureItem>();
    }

    public class McpPlacedFurnitureItem
    {
        public long ElementId { get; set; }
        public string FamilyName { get; set; }
        public string TypeName { get; set; }
        public string Category { get; set; }
        public string Role { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double RotationDegrees { get; set; }
    }
}
