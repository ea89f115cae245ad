/*
 * Entry point of the spacing command: it checks for an open document and a license, then runs the
 * service on either the current selection or elements the user picks. A preselection of three or
 * more is tried first; if that run fails for any reason, the user is asked to pick instead and the
 * earlier failure message is not shown. On success a dialog appears only when there are warnings,
 * listing at most five. Manual transaction mode is needed because the service opens its own
 * transaction.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalroLix.Modify.SmartCenter.Helpers;
using RalroLix.Modify.SmartCenter.Models;
using System.Collections.Generic;
using System.Linq;

namespace RalroLix.Modify.SmartCenter.Commands
{
    /// <summary>
    /// Command entry point cho chức năng Tính tâm.
    /// Giữ giao diện nhỏ để nhóm core logic không phụ thuộc UI shell khác ngoài ribbon/message/WPF.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SmartCenterCommand : IExternalCommand
    {
        /// <summary>
        /// Điều kiện thực hiện chức năng Tính tâm
        /// </summary>
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Null-conditional access yields null when no project is open, which ends the command
            // as Failed with a message.
            UIDocument uiDoc = commandData?.Application?.ActiveUIDocument;
            if (uiDoc == null || uiDoc.Document == null)
            {
                message = "Thư viện RalroLix đưa ra thông báo: Không có document đang hoạt động.";
                return Autodesk.Revit.UI.Result.Failed;
            }

            // Nếu chưa kích hoạt license thì show cửa sổ kích hoạt và return
            if (!Licensing.LicenseGuard.ValidateLicense())
            {
                // The activation dialog is modal; the command continues only if activation reports
                // success, otherwise it ends as Cancelled.
                LicenseWindow licenseWindow = new LicenseWindow();
                licenseWindow.ShowDialog();
                if (!licenseWindow.IsActivated)
                {
                    return Autodesk.Revit.UI.Result.Cancelled;
                }
            }

            // Khởi tạo đối tượng tiện ích căn tâm
            ScheduleExport.SmartCenterService unityCommand = new ScheduleExport.SmartCenterService(uiDoc.Document, uiDoc.ActiveView);

            // Nếu user đã chọn trước 3 đối tượng trở lên (element) thì chạy lệnh "đồng đều khoản cách" element đó
            ICollection<ElementId> selectedIds = uiDoc.Selection.GetElementIds();
            // Preselected ids go straight to the service, which does its own filtering, so pinned
            // or grouped items in the selection are skipped there.
            if (selectedIds != null && selectedIds.Count >= 3)
            {
                Models.SmartCenterResult preSelectResult = unityCommand.CenterElements(selectedIds);
                if (preSelectResult.Success)
                {
                    if (preSelectResult.Warnings.Count > 0)
                    {
                        // Only the first five warnings are shown, to keep the dialog short.
                        string warningDetails = string.Join("\n", preSelectResult.Warnings.Take(5));
                        TaskDialog.Show("Smart Center", preSelectResult.Message + "\n\nChi tiết (Top 5):\n" + warningDetails);
                    }
                    return Autodesk.Revit.UI.Result.Succeeded;
                }
                // Nếu pre-select không hợp lệ (ví dụ ít hơn 3), tiếp tục chuyển sang chọn thủ công.
            }

            // Yêu cầu pick đối tượng từ user
            try
            {
                // Filter: chỉ element hợp lệ
                SmartCenterSelectionFilter filter = new SmartCenterSelectionFilter();
                // Pressing Escape during picking throws OperationCanceledException, which is
                // handled below as a cancel.
                IList<Reference> pickedRefs = uiDoc.Selection.PickObjects(ObjectType.Element, filter, "Chọn từ 3 đối tượng trở lên (thuộc cùng Category) để bắt đầu Tính Tâm.");

                // Nếu có ít hơn 3 đối tượng (từ user) thì return
                if (pickedRefs == null || pickedRefs.Count < 3)
                {
                    TaskDialog.Show("Smart Center", "Vui lòng chọn tối thiểu 3 Element để phân phối tâm.");
                    return Autodesk.Revit.UI.Result.Cancelled;
                }

                // Trích ElementId duy nhất để dùng lõi thống nhất
                List<ElementId> selectedIdList = pickedRefs.Select(pickedRef => pickedRef.ElementId).Distinct().ToList();
                // Duplicate references to one element are collapsed first, so three picks of the
                // same element do not count as three.
                if (selectedIdList.Count < 3)
                {
                    TaskDialog.Show("Smart Center", "Vui lòng chọn ít nhất 3 đối tượng.");
                    return Autodesk.Revit.UI.Result.Cancelled;
                }

                Models.SmartCenterResult manualPickResult = unityCommand.CenterElements(selectedIdList);
                if (manualPickResult.Success)
                {
                    if (manualPickResult.Warnings.Count > 0)
                    {
                        string warningDetails = string.Join("\n", manualPickResult.Warnings.Take(5));
                        TaskDialog.Show("Smart Center", manualPickResult.Message + "\n\nChi tiết (Top 5):\n" + warningDetails);
                    }
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                // Unlike the preselection path, a failure here is shown to the user and reported
                // as Failed.
                TaskDialog.Show("Smart Center", manualPickResult.Message);
                return Autodesk.Revit.UI.Result.Failed;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Người dùng hủy chọn phần tử là hợp lệ trong Revit.
                return Autodesk.Revit.UI.Result.Cancelled;
            }
            catch (System.Exception ex)
            {
                // The message is also returned through the ref parameter, which Revit can show
                // when the command fails.
                message = ex.Message;
                TaskDialog.Show("Smart Center Lỗi", "Lỗi khi chạy Smart Center:\n" + ex.Message);
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }
}
