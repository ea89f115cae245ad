/*
 * Hosts the main family browser window and turns the view model's dialog requests into modal
 * dialogs owned by this window. Each callback opens its dialog and calls back into the view model
 * only when the dialog returns a usable result, for example adding and scanning a library, or
 * purging or exporting families. The window also zooms the browser on Ctrl+wheel. It runs a
 * drag-out gesture that hands the selected families' existing files to drop targets as a file
 * drop. The two drag handlers share the start point and an in-progress flag, so mouse-down must
 * reset them before mouse-move measures the drag distance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using RalroLix.Helpers;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.ViewModels;
using RalroLix.FamilyManager.Views.Dialogs;
using RalroLix.FamilyManager.Sync.Models;
using RalroLix.FamilyManager.Sync.ViewModels;
using RalroLix.FamilyManager.Sync.Views.Dialogs;
using RalroLix.FamilyManager.ProjectAudit.Models;

namespace RalroLix.FamilyManager.Views
{
    public partial class FamilyManagerWindow : Window
    {
        /// <summary>
        /// Set once in the constructor; every handler reaches the browser, collections, compare and
        /// settings view models through it.
        /// </summary>
        private readonly FamilyManagerViewModel _viewModel;

        /// <summary>
        /// The callbacks are assigned with =, not +=, so each one replaces any handler the view
        /// model held before.
        /// </summary>
        public FamilyManagerWindow(FamilyManagerViewModel viewModel)
        {
            InitializeComponent();
            WindowIconHelper.ApplyIcon(this);
            _viewModel = viewModel;
            DataContext = _viewModel;

            // Attach Callback to open dialog from VM easily
            _viewModel.OnAddLibraryDialogRequested = () =>
            {
                // With this window as Owner, the dialog stays above it and is minimized along with
                // it.
                var dlg = new AddLibraryDialog { Owner = this };
                if (dlg.ShowDialog() == true && dlg.CreatedLibrary != null)
                {
                    // The library is added to the view model before the scan is started, and only
                    // the new library is passed to the scan.
                    _viewModel.AddLibrary(dlg.CreatedLibrary);
                    _viewModel.RunSingleLibraryScan(dlg.CreatedLibrary);
                }
            };

            // Attach Callback for Add Collection from VM
            _viewModel.OnAddCollectionDialogRequested = () =>
            {
                var dlg = new AddCollectionDialog { Owner = this };
                if (dlg.ShowDialog() == true && dlg.CreatedCollection != null)
                {
                    _viewModel.AddCollection(dlg.CreatedCollection);
                    _viewModel.CollectionsVM.RefreshCollections();
                    _viewModel.RefreshSidebar();
                }
            };

            // Attach Callback to open Family Compare Dialog
            _viewModel.OnCompareDialogRequested = () =>
            {
                // The dialog binds to the shared CompareVM instance; its result is not read.
                var dlg = new FamilyCompareDialog(_viewModel.CompareVM) { Owner = this };
                dlg.ShowDialog();
            };

            // Attach Callback to open Settings Dialog
            _viewModel.OnSettingsDialogRequested = () =>
            {
                // Settings are edited directly on the shared SettingsVM, so nothing needs to be
                // read back after the dialog closes.
                var dlg = new SettingsDialog(_viewModel.SettingsVM) { Owner = this };
                dlg.ShowDialog();
            };

            // Attach Callback to open Sync Review Dialog
            _viewModel.OnSyncReviewDialogRequested = (reviewVM) =>
            {
                var dlg = new SyncReviewDialog(reviewVM) { Owner = this };
                dlg.ShowDialog();
            };

            // Attach Callback to open Sync Execution Report Dialog
            _viewModel.OnSyncReportDialogRequested = (report) =>
            {
                var dlg = new SyncReportDialog(report) { Owner = this };
                dlg.ShowDialog();
            };

            // Attach Callback to open Purge Unused Dialog
            _viewModel.OnPurgeDialogRequested = (unusedFamilies) =>
            {
                var dlg = new PurgeUnusedDialog(unusedFamilies) { Owner = this };
                // When SelectedFamilyNames is null, ?.Count gives null and the comparison is
                // false, so a purge is requested only for a true result with at least one name.
                if (dlg.ShowDialog() == true && dlg.SelectedFamilyNames?.Count > 0)
                {
                    _viewModel.RequestPurgeFamilies(dlg.SelectedFamilyNames);
                }
            };
            
            // Attach Callback to export missing families to target library
            _viewModel.OnExportDialogRequested = (missingFamilies) =>
            {
                // A null or empty list returns before any folder picker is shown.
                if (missingFamilies == null || missingFamilies.Count == 0) return;

                using (var m_dialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    m_dialog.Description = "Select target library folder to export Revit family files (.RFA)";
                    // Both OK and a non-empty path are required; only the family names, not the
                    // audit results, are passed on with the folder.
                    if (m_dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(m_dialog.SelectedPath))
                    {
                        var names = missingFamilies.Select(f => f.FamilyName).ToList();
                        _viewModel.RequestExportFamiliesToLibrary(names, m_dialog.SelectedPath);
                    }
                }
            };

        }

        /// <summary>
        /// Runs as a preview event, so marking it handled stops the browser from also scrolling.
        /// The sign of Delta picks the direction: one notch away from the user (+120) zooms in, one
        /// toward the user (-120) zooms out, and 0 does nothing.
        /// </summary>
        private void FamilyBrowser_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                e.Handled = true;
                if (e.Delta > 0)
                    _viewModel.BrowserVM.ZoomInCommand.Execute(null);
                else if (e.Delta < 0)
                    _viewModel.BrowserVM.ZoomOutCommand.Execute(null);
            }
        }

        // Native Windows Explorer-style drag export state
        private System.Windows.Point _dragStartPoint;
        /// <summary>
        /// True from the moment a drag starts until DoDragDrop returns. While it is true, further
        /// moves return early so a second drag cannot begin. Mouse-down always clears it.
        /// </summary>
        private bool _isDragging = false;

        private void FamilyListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The position is taken relative to the window root, the same space the move handler
            // uses, so the difference is meaningful.
            _dragStartPoint = e.GetPosition(null);
            _isDragging = false;
        }

        private void FamilyListBox_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || _isDragging) return;

            System.Windows.Point currentPos = e.GetPosition(null);
            var diff = _dragStartPoint - currentPos;
            // Either axis alone can start a drag. For example, with a 4 px minimum, moving 5 px
            // sideways and 0 px vertically starts one.
            if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                var src = e.OriginalSource as DependencyObject;
                
                // Pressing on a button inside a card never starts a drag, so the button's click
                // still works.
                if (FindVisualParent<Button>(src) != null) return;

                // The nearest Border above the pressed element supplies the family through its
                // DataContext. If that is not a FamilyItem, no drag happens.
                var startBorder = FindVisualParent<Border>(src);
                if (startBorder != null)
                {
                    var family = startBorder.DataContext as FamilyItem;
                    if (family != null)
                    {
                        // Set before the file check, so if none of the files exist the flag stays
                        // true until the next mouse-down.
                        _isDragging = true;

                        var selectedFamilies = FamilyListBox.SelectedItems.Cast<FamilyItem>().ToList();
                        // Dragging a selected card carries the whole selection. Dragging an
                        // unselected one carries only that card: with A and B selected, dragging C
                        // drags just C.
                        if (!selectedFamilies.Contains(family))
                        {
                            selectedFamilies = new List<FamilyItem> { family };
                        }

                        // Families with no path, or whose file is missing on disk, are left out of
                        // the file drop but stay in the custom-format list.
                        var filePaths = selectedFamilies.Where(f => !string.IsNullOrEmpty(f.FilePath) && File.Exists(f.FilePath))
                                                        .Select(f => f.FilePath)
                                                        .ToArray();

                        if (filePaths.Length > 0)
                        {
                            // The FileDrop format lets Explorer and other file targets receive the
                            // paths. The custom format carries the FamilyItem list for targets
                            // that understand it.
                            var dragData = new DataObject(DataFormats.FileDrop, filePaths);
                            dragData.SetData("RalroLix_Families", selectedFamilies);
                            
                            double prevOpacity = this.Opacity;
                            // The window is dimmed while the drag runs. The finally block restores
                            // the opacity and clears the flag even if DoDragDrop throws.
                            this.Opacity = 0.35;
                            try
                            {
                                // DoDragDrop blocks until the drop completes or is cancelled.
                                System.Windows.DragDrop.DoDragDrop(FamilyListBox, dragData, DragDropEffects.Copy);
                            }
                            finally
                            {
                                this.Opacity = prevOpacity;
                                _isDragging = false;
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Checks the starting element itself first, then walks up the visual tree. It returns the
        /// first element of type T, or null at the root.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                T parent = child as T;
                if (parent != null) return parent;
                child = VisualTreeHelper.GetParent(child);
            }
            return null;
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Only folder nodes change the browser's folder; selecting any other node keeps the
            // previous folder.
            if (e.NewValue is FolderNode folder)
            {
                _viewModel.BrowserVM.SelectedFolder = folder;
            }
        }
    }
}
