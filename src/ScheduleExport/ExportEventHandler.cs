/*
 * Runs one queued Revit API operation when Revit raises the external event this handler backs. The
 * caller sets PendingAction and the matching properties, then raises the event. Execute reads them
 * on Revit's API thread, calls the collector or export service, and reports back through the
 * supplied callbacks. Only one request is held at a time, so setting new values before Execute
 * runs overwrites the earlier request.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using RalroLix.Publish.Models;
using RalroLix.Publish.Services;

namespace ScheduleExport
{
    /// <summary>
    /// External Event handler for thread-safe Revit API operations.
    /// Handles loading sheet data, saving sheet sets, and exporting files.
    /// </summary>
    public class ExportEventHandler : IExternalEventHandler
    {
        // Pending action to execute
        private ExportActionKind _pendingAction;
        /// <summary>
        /// Used only by LoadData, where it is passed to the catalog collector.
        /// </summary>
        private NamingRuleConfig _namingRule;

        // Callbacks back to ViewModel
        private Action<SheetViewCatalog> _onDataLoaded;
        private string _setNameToSave;
        /// <summary>
        /// Element ids as plain ints, handed unchanged to SaveSheetSetViews.
        /// </summary>
        private System.Collections.Generic.List<int> _setElementIdsToSave;
        private Action<bool> _onSetSaved;

        // Export parameters
        private System.Collections.Generic.List<SheetViewItem> _itemsToExport;
        private ExportFormatType _selectedFormats;
        private ExportFormatSettings _formatSettings;
        private string _outputDirectory;
        /// <summary>
        /// Passed through to ExportSheets together with the cancel check; Execute itself never
        /// calls either one.
        /// </summary>
        private Action<ExportProgressEventArgs> _progressCallback;
        private Func<bool> _isCancelledCheck;
        /// <summary>
        /// Called only after ExportSheets returns without throwing.
        /// </summary>
        private Action _onExportCompleted;


        // Public properties for the ViewModel to set before raising the event
        public ExportActionKind PendingAction { get => _pendingAction; set => _pendingAction = value; }
        public NamingRuleConfig NamingRule { get => _namingRule; set => _namingRule = value; }
        public Action<SheetViewCatalog> OnDataLoaded { get => _onDataLoaded; set => _onDataLoaded = value; }
        public string SetNameToSave { get => _setNameToSave; set => _setNameToSave = value; }
        public System.Collections.Generic.List<int> SetElementIdsToSave { get => _setElementIdsToSave; set => _setElementIdsToSave = value; }
        public Action<bool> OnSetSaved { get => _onSetSaved; set => _onSetSaved = value; }
        public System.Collections.Generic.List<SheetViewItem> ItemsToExport { get => _itemsToExport; set => _itemsToExport = value; }
        public ExportFormatType SelectedFormats { get => _selectedFormats; set => _selectedFormats = value; }
        public ExportFormatSettings FormatSettings { get => _formatSettings; set => _formatSettings = value; }
        public string OutputDirectory { get => _outputDirectory; set => _outputDirectory = value; }
        public Action<ExportProgressEventArgs> ProgressCallback { get => _progressCallback; set => _progressCallback = value; }
        public Func<bool> IsCancelledCheck { get => _isCancelledCheck; set => _isCancelledCheck = value; }
        public Action OnExportCompleted { get => _onExportCompleted; set => _onExportCompleted = value; }


        #region IExternalEventHandler Implementation

        public void Execute(UIApplication app)
        {
            UIDocument doc = app.ActiveUIDocument;
            // With no open document the request is dropped and no callback runs. PendingAction
            // also stays set, because this return comes before the try and its finally.
            if (doc == null || doc.Document == null) return;

            Document revitDoc = doc.Document;

            try
            {
                switch (PendingAction)
                {
                    case ExportActionKind.LoadData:
                        SheetViewCatalog result = SheetViewCollectorService.CollectSheetViewCatalog(revitDoc, NamingRule);
                        // Callbacks run synchronously on the thread that runs Execute, before
                        // PendingAction is reset.
                        OnDataLoaded?.Invoke(result);
                        break;

                    case ExportActionKind.SaveSet:
                        bool saved = SheetViewCollectorService.SaveSheetSetViews(revitDoc, SetNameToSave, SetElementIdsToSave);
                        OnSetSaved?.Invoke(saved);
                        break;

                    case ExportActionKind.ExportFiles:
                        SheetExportService.ExportSheets(
                            revitDoc,
                            ItemsToExport,
                            SelectedFormats,
                            FormatSettings,
                            OutputDirectory,
                            ProgressCallback,
                            IsCancelledCheck);
                        // If ExportSheets throws, this line is skipped and the error dialog is
                        // shown instead.
                        OnExportCompleted?.Invoke();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from a service or callback ends here. When a service fails, its
                // result callback is never called, so a caller waiting on it gets no signal.
                TaskDialog.Show("Publication Manager Error",
                    ex.Message + "\n\nStack Trace: " + ex.StackTrace);
            }
            finally
            {
                // Resetting here means a later raise without a new action does nothing, since None
                // matches no case.
                PendingAction = ExportActionKind.None;
            }
        }

        public string GetName()
        {
            // Revit uses this name to identify the handler.
            return "RalroLix_Publish_ExternalEvent";
        }

        #endregion
    }

    /// <summary>
    /// Progress event args for export operations.
    /// </summary>
    public class ExportProgressEventArgs : EventArgs
    {
        public int CurrentIndex { get; set; }
        public int TotalCount { get; set; }
        public SheetViewItem CurrentItem { get; set; }
        public string StatusMessage { get; set; }
        /// <summary>
        /// IsCompleted and HasErrors are separate flags, so a finished export can still report
        /// errors.
        /// </summary>
        public bool IsCompleted { get; set; }
        public bool HasErrors { get; set; }
    }
}
