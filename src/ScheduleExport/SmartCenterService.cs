/*
 * Runs the whole spacing operation for a set of element ids against one document. It checks the
 * license, filters out elements that cannot or should not be moved, and collects centers through
 * DistributionMath. It then computes the axis and move vectors and applies the moves inside a
 * single Revit transaction. Outcomes are reported through a SmartCenterResult, including for move
 * errors, so callers read Success, Message and Warnings. The document and view are fixed at
 * construction, and the view only feeds the bounding-box fallback when finding centers.
 */
using Autodesk.Revit.DB;
using RalroLix.Modify.SmartCenter.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleExport
{
    /// <summary>
    /// Lớp xử lý trung tâm cho "Tính tâm".
    /// 1) Set trung tâm: dựng collection tâm, dự đoán trục, chia đều.
    /// 2) Move elements: dời từng element theo MoveVector.
    /// 3) APPLY CENTER: orchestration toàn pipeline + bọc transaction "Smart Center Distribution".
    /// </summary>
    public class SmartCenterService
    {
        private readonly Autodesk.Revit.DB.Document _document;
        private readonly Autodesk.Revit.DB.View _view;

        /// <summary>
        /// Constructor (phương thức khởi tạo)
        /// </summary>
        public SmartCenterService(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.View view = null)
        {
            this._document = document ?? throw new System.ArgumentNullException("document");
            // When no view is given the active view is used, so centers can still fall back to
            // view-specific bounding boxes.
            this._view = view ?? document.ActiveView;
        }

        /// <summary>
        /// Thực hiện toàn bộ luồng đồng đều trung tâm
        /// </summary>
        public RalroLix.Modify.SmartCenter.Models.SmartCenterResult CenterElements(System.Collections.Generic.ICollection<Autodesk.Revit.DB.ElementId> elementIds)
        {
            // This runs before any input check, so it applies to every call, even one with too few
            // ids.
            Licensing.LicenseGuard2.EnsureLicensed();

            // TotalSelected counts the ids as passed in, including ones later skipped or missing
            // from the document.
            RalroLix.Modify.SmartCenter.Models.SmartCenterResult result = new RalroLix.Modify.SmartCenter.Models.SmartCenterResult
            {
                TotalSelected = ((elementIds != null) ? elementIds.Count : 0)
            };
            // At least three items are needed: two fixed ends and one or more elements between
            // them to move.
            if (elementIds == null || elementIds.Count < 3)
            {
                result.Success = false;
                result.Message = "Vui lòng chọn tối thiểu 3 Element để phân phối tâm.";
                return result;
            }

            // 1) Đọc dữ liệu tâm ban đầu.
            System.Collections.Generic.List<RalroLix.Modify.SmartCenter.Models.SmartCenterItem> items = new System.Collections.Generic.List<RalroLix.Modify.SmartCenter.Models.SmartCenterItem>();
            foreach (Autodesk.Revit.DB.ElementId item in elementIds)
            {
                Autodesk.Revit.DB.Element element = this._document.GetElement(item);
                if (element == null)
                {
                    // Ids that no longer resolve are dropped without a warning and without adding
                    // to TotalSkipped.
                    continue;
                }

                // Falls back to an id-based label when the element has no name, so every warning
                // can identify the element.
                string text = ((!string.IsNullOrEmpty(element.Name)) ? element.Name : ("Element_" + Licensing.ElementIdConverter.GetIdValue(element.Id)));
                string categoryName = element.Category?.Name ?? "Không xác định";
                // Elements from linked documents cannot be moved through this document, so they
                // are skipped with a warning.
                if (element is Autodesk.Revit.DB.RevitLinkInstance || element is Autodesk.Revit.DB.RevitLinkType || element.Document.IsLinked)
                {
                    result.TotalSkipped++;
                    result.Warnings.Add("Bỏ qua đối tượng liên kết: " + text + " (không thể dời).");
                    continue;
                }
                if (element.Pinned)
                {
                    result.TotalSkipped++;
                    result.Warnings.Add($"Bỏ qua {text} [ID: {Licensing.ElementIdConverter.GetIdValue(element.Id)}] bị ghim (Pinned).");
                    continue;
                }
                if (element.GroupId != Autodesk.Revit.DB.ElementId.InvalidElementId)
                {
                    // Group thuộc về element bên trong; tránh tác động lên tổng thể group ngoài ý muốn.
                    result.TotalSkipped++;
                    result.Warnings.Add($"Bỏ qua {text} [ID: {Licensing.ElementIdConverter.GetIdValue(element.Id)}] nằm trong nhóm (Group).");
                    continue;
                }

                Autodesk.Revit.DB.XYZ center = DistributionMath.GetElementCenter(element, this._view);
                if (center == null)
                {
                    result.TotalSkipped++;
                    result.Warnings.Add("Bỏ qua " + text + " [ID: " + Licensing.ElementIdConverter.GetIdValue(element.Id) + "] do không xác định được tâm.");
                    continue;
                }

                items.Add(new RalroLix.Modify.SmartCenter.Models.SmartCenterItem
                {
                    Id = element.Id,
                    Element = element,
                    ElementName = text,
                    CategoryName = categoryName,
                    OriginalCenter = center,
                    CanBeMoved = true
                });
            }
            // The count is checked again because the filters can leave fewer than three; for
            // example, five selected with three pinned leaves two.
            if (items.Count < 3)
            {
                result.Success = false;
                result.Message = "Sau khi lọc, không đủ Element hợp lệ để dời (cần tối thiểu 3).";
                return result;
            }

            // 2) Dự đoán trục phân bố và phân bổ tâm.
            RalroLix.Modify.SmartCenter.Models.DistributionAxis distributionAxis = DistributionMath.ComputeDistributionAxis(items.Select(x => x.OriginalCenter).ToList(), this._view);
            System.Collections.Generic.List<RalroLix.Modify.SmartCenter.Models.SmartCenterItem> list = DistributionMath.DistributeEvenly(items, distributionAxis);

            // 4) Kiểm tra validation chính.
            if (distributionAxis.TotalSpan <= 0.0001)
            {
                result.Success = false;
                result.Message = "Không thể phân phối vì các phần tử đang nằm cùng chung một tâm (span bằng 0).";
                return result;
            }

            // 5) Transaction: dời đồng bộ trong một transaction.
            using (Autodesk.Revit.DB.Transaction transaction = new Autodesk.Revit.DB.Transaction(this._document, "Smart Center Distribution"))
            {
                try
                {
                    // All moves share one transaction, so a single undo reverts the whole
                    // distribution.
                    transaction.Start();
                    int movedCount = 0;
                    int fixedCount = 0;
                    for (int i = 0; i < list.Count; i++)
                    {
                        RalroLix.Modify.SmartCenter.Models.SmartCenterItem smartCenterItem = list[i];
                        if (smartCenterItem.IsFixed)
                        {
                            fixedCount++;
                            continue;
                        }
                        // Vectors shorter than this threshold are not passed to MoveElement, yet
                        // such items still count toward movedCount.
                        if (smartCenterItem.MoveVector.GetLength() > 0.00001)
                        {
                            // A failure moving one element adds a warning and counts it as
                            // skipped, but the remaining moves continue and the transaction still
                            // commits.
                            try
                            {
                                Autodesk.Revit.DB.ElementTransformUtils.MoveElement(this._document, smartCenterItem.Id, smartCenterItem.MoveVector);
                                movedCount++;
                            }
                            catch (System.Exception ex)
                            {
                                result.TotalSkipped++;
                                result.Warnings.Add($"[Lỗi dời {smartCenterItem.ElementName} ID: {Licensing.ElementIdConverter.GetIdValue(smartCenterItem.Id)}] {ex.Message}");
                            }
                        }
                        else
                        {
                            movedCount++;
                        }
                    }

                    result.TotalMoved = movedCount;
                    result.TotalFixed = fixedCount;
                    transaction.Commit();
                    result.Success = true;
                    // The summary counts fixed ends plus moved items, and names the axis type in
                    // lower case.
                    result.Message = $"Đã phân bố đều tâm cho {movedCount + fixedCount} đối tượng, điều chỉnh theo hướng {distributionAxis.AxisType.ToString().ToLower()}.";
                }
                catch (System.Exception ex2)
                {
                    // Any other exception undoes every move made so far in this transaction,
                    // leaving the document as it was.
                    if (transaction.HasStarted())
                    {
                        transaction.RollBack();
                    }
                    result.Success = false;
                    result.Message = "Lỗi phát sinh khi Apply Center: " + ex2.Message;
                }
            }
            return result;
        }
    }
}
