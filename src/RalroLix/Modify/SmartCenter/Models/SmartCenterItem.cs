/*
 * Carries one element through a spacing run: the service creates it with the element's identity
 * and original center. DistributeEvenly then adds its distance along the axis, whether it is a
 * fixed end, its move vector and its target center.
 */
using Autodesk.Revit.DB;

namespace RalroLix.Modify.SmartCenter.Models
{
    /// <summary>
    /// Model một element đã được quét để chuẩn bị tính tâm.
    /// Giữ cả thông tin hiển thị, giá trị tâm trước/sau khi auto-center và vector dời.
    /// </summary>
    public class SmartCenterItem
    {
        public ElementId Id { get; set; }

        public Element Element { get; set; }

        public string ElementName { get; set; }

        public string CategoryName { get; set; }

        public XYZ OriginalCenter { get; set; }

        public double ProjectedDistance { get; set; }

        /// <summary>
        /// Defaults to zero, so an item that DistributeEvenly never updates carries no movement.
        /// </summary>
        public XYZ MoveVector { get; set; } = XYZ.Zero;

        public XYZ TargetCenter { get; set; }

        public bool IsFixed { get; set; }

        public string ValidationNote { get; set; }

        public bool CanBeMoved { get; set; } = true;
    }
}
