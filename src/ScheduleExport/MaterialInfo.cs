/*
 * Holds the material found on one face (id, name and RGB colour), plus the element and face normal
 * it came from.
 */
using Autodesk.Revit.DB;

namespace ScheduleExport
{
    /// <summary>
    /// 表示从构件面上识别出的材质信息。
    /// </summary>
    public class MaterialInfo
    {
        /// <summary>
        /// The defaults mean no material was found: an invalid id, a placeholder name and mid-grey
        /// 128,128,128. BuildFaceMaterialInfo overwrites only what it can resolve.
        /// </summary>
        private ElementId materialId = ElementId.InvalidElementId;
        private string materialName = "未知材质";
        private byte red = 128;
        private byte green = 128;
        private byte blue = 128;
        private XYZ sourceFaceNormal;
        private ElementId sourceElementId = ElementId.InvalidElementId;

        public ElementId MaterialId { get => materialId; set => materialId = value; }
        public string MaterialName { get => materialName; set => materialName = value; }
        public byte Red { get => red; set => red = value; }
        public byte Green { get => green; set => green = value; }
        public byte Blue { get => blue; set => blue = value; }
        public XYZ SourceFaceNormal { get => sourceFaceNormal; set => sourceFaceNormal = value; }
        public ElementId SourceElementId { get => sourceElementId; set => sourceElementId = value; }
    }
}
