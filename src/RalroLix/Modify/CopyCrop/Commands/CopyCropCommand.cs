/*
 * Entry point of the copy-crop tool: collects the document's eligible views, lets the user pick a
 * source and targets in the modal CopyCropWindow, then copies the source's crop onto the targets
 * in one transaction and reports the counts, warnings and errors.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.Modify.CopyCrop.Models;
using RalroLix.Modify.CopyCrop.ViewModels;
using RalroLix.Modify.CopyCrop.Views;
using ScheduleExport;

namespace RalroLix.Modify.CopyCrop.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CopyCropCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = commandData?.Application?.ActiveUIDocument;
            if (uiDoc == null || uiDoc.Document == null)
            {
                message = "No active document.";
                return Autodesk.Revit.UI.Result.Failed;
            }

            Document doc = uiDoc.Document;
            View activeView = doc.ActiveView;
            List<ViewCropItemModel> items = CropHelpers.CollectViewCropItems(doc, activeView);
            if (items.Count < 2)
            {
                TaskDialog.Show("Copy Crop Region", "At least two plan, section, elevation or detail views are needed.");
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            CopyCropViewModel viewModel = new CopyCropViewModel(items, activeView?.Id);
            CopyCropWindow window = new CopyCropWindow(viewModel);
            new WindowInteropHelper(window) { Owner = commandData.Application.MainWindowHandle };
            window.ShowDialog();
            if (!viewModel.IsConfirmed || viewModel.SelectedSourceView == null)
                return Autodesk.Revit.UI.Result.Cancelled;

            CopyCropResult result = ApplyCrop(doc, viewModel.SelectedSourceView.ViewId,
                viewModel.GetSelectedTargetViewIds(), viewModel.GetOptions());

            TaskDialog.Show("Copy Crop Region", BuildReport(result));
            if (result.SuccessCount > 0)
                return Autodesk.Revit.UI.Result.Succeeded;

            message = string.Join("\n", result.Errors.Concat(result.Warnings));
            return Autodesk.Revit.UI.Result.Failed;
        }

        /// <summary>
        /// Copies the source view's crop onto the target views in one transaction, which is kept
        /// when at least one target was updated and rolled back otherwise.
        /// </summary>
        internal static CopyCropResult ApplyCrop(Document doc, ElementId sourceViewId, IList<ElementId> targetViewIds, CopyCropOptions options)
        {
            View source = doc.GetElement(sourceViewId) as View;
            List<View> targets = targetViewIds.Select(id => doc.GetElement(id) as View).Where(v => v != null).ToList();

            using (Transaction transaction = new Transaction(doc, "Copy Crop Region"))
            {
                transaction.Start();
                CopyCropResult result = CropHelpers.ApplyCropToTargets(doc, source, targets, options);
                if (result.SuccessCount > 0)
                    transaction.Commit();
                else
                    transaction.RollBack();
                return result;
            }
        }

        private static string BuildReport(CopyCropResult result)
        {
            List<string> lines = new List<string> { $"Updated: {result.SuccessCount}   Not updated: {result.FailureCount}" };
            lines.AddRange(result.Warnings);
            lines.AddRange(result.Errors);
            return string.Join("\n", lines);
        }
    }
}
