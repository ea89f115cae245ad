/*
 * Limits interactive picking to elements that have a position: linked models and non-physical
 * definitions such as views, levels, grids, materials, families and sketches are rejected.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace RalroLix.Modify.SmartCenter.Helpers
{
    /// <summary>
    /// Bộ lọc selection cho chức năng Smart Center.
    /// Chỉ cho phép chọn element có hình học hợp lệ và loại bỏ các phần tử không thuộc luồng căn tâm thông thường.
    /// </summary>
    public class SmartCenterSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Điều kiện chọn phần tử.
        /// Tránh element thuộc nhóm ngữ cảnh (link/view/group system) vì không nên dời trực tiếp.
        /// </summary>
        public bool AllowElement(Element elem)
        {
            // Đối tượng null thì chắc chắn không hợp lệ.
            if (elem == null) return false;

            // Link instance/Type là toàn nguyên đối tượng từ model ngoài, bỏ qua.
            if (elem is RevitLinkInstance || elem is RevitLinkType) return false;

            // Các loại hệ thống/metadata/ngữ cảnh không đại diện cho vật thể cần căn tâm.
            if (elem is View || elem is Level || elem is Grid ||
                elem is Material || elem is Family || elem is Sketch)
            {
                return false;
            }

            // Nếu không có Location và cũng không lấy được bounding box thì skip.
            if (elem.Location == null && elem.get_BoundingBox(null) == null)
            {
                // An element with neither a location nor a model bounding box gives nothing to
                // measure, so it cannot be picked.
                return false;
            }
            // Pinned, grouped or linked-document elements still pass here; the service skips them
            // later, with a warning for each.
            return true;
        }

        /// <summary>
        /// Không cho chọn bằng reference mặt phẳng/face/line.
        /// Tránh người dùng chọn theo ngoài ý muốn khi flow yêu cầu chọn element.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) { return false; }
    }
}
