/*
 * Backs the schedule export window: it loads the document's schedules and styling presets,
 * restores saved format options, and exposes bindable state for selection, search, output target,
 * gridlines, alignment and a sample preview table. Export, both sync directions and list refresh
 * never touch the model directly. Each one packs the current choices into an ExportRequest, hands
 * it to the shared handler with SetRequest, then raises the external event. The request's
 * OnCompleted callback clears IsBusy and posts the result message. Every schedule item is watched
 * for IsSelected changes, so the counts and the preview follow checkbox clicks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.Publish.ScheduleSync.Models;
using RalroLix.WallFinish.ViewModels;
using ScheduleExport;

namespace RalroLix.Publish.ScheduleSync.ViewModels;

/// <summary>
/// ViewModel for Schedule Sync add-in.
/// Implements MVVM Pattern with INotifyPropertyChanged and RelayCommand.
/// </summary>
public class ScheduleSyncViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// _exEvent and _handler work as a pair: the handler must receive its request through
    /// SetRequest before _exEvent.Raise(), because Revit runs the handler later in its own API
    /// context, not during the raise.
    /// </summary>
    private readonly ExternalEvent _exEvent;
    private readonly ScheduleExportHandler _handler;
    /// <summary>
    /// Null is tolerated: the constructor then falls back to a generic file name and leaves the
    /// schedule list empty.
    /// </summary>
    private readonly Document _doc;

    // ── COLLECTIONS ──
    public ObservableCollection<ScheduleItemModel> Schedules { get; set; } = new ObservableCollection<ScheduleItemModel>();
    public ObservableCollection<ExcelStylingPreset> Presets { get; set; } = new ObservableCollection<ExcelStylingPreset>();
    /// <summary>
    /// Default collection view over Schedules with FilterScheduleItem attached. Searching hides
    /// rows in the view without removing them from Schedules, and export and the selection counts
    /// still read Schedules in full.
    /// </summary>
    public ICollectionView FilteredSchedules { get; }

    // ── FILTER & SEARCH ──
    private string _searchText;
    public string SearchText
    {
        get => _searchText;
        set
        {
            _searchText = value;
            OnPropertyChanged();
            // Null-conditional because the view is assigned late in the constructor; Refresh
            // re-runs FilterScheduleItem over every item on each change.
            FilteredSchedules?.Refresh();
        }
    }

    private ExcelStylingPreset _selectedPreset;
    public ExcelStylingPreset SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            // Unhooking the old preset before switching stops edits to a deselected preset from
            // raising preview updates. It also keeps handlers from stacking up when the same
            // preset is picked again.
            if (_selectedPreset != null)
            {
                _selectedPreset.PropertyChanged -= OnPresetPropertyChanged;
            }

            _selectedPreset = value;

            if (_selectedPreset != null)
            {
                _selectedPreset.PropertyChanged += OnPresetPropertyChanged;
            }

            OnPropertyChanged();
            // These dependents are computed getters with no change events of their own, so they
            // are raised by hand.
            OnPropertyChanged(nameof(PreviewZebraBg));
            OnPropertyChanged(nameof(IsCustomPresetSelected));
            OnPropertyChanged(nameof(CanDeleteSelectedPreset));
            SaveSettings();
        }
    }

    /// <summary>
    /// Raising SelectedPreset again makes bindings to the preset's nested colour properties re-read
    /// after a picker writes a new hex value.
    /// </summary>
    private void OnPresetPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(PreviewZebraBg));
        OnPropertyChanged(nameof(SelectedPreset));
    }

    /// <summary>
    /// Deletable only when non-null, not carrying a built-in name, and with IsCustom false; presets
    /// created by SaveCustomPreset get IsCustom = false, so they qualify.
    /// </summary>
    public bool CanDeleteSelectedPreset => SelectedPreset != null
        && !ExcelStylingPreset.IsBuiltInName(SelectedPreset.Name)
        && !SelectedPreset.IsCustom;

    /// <summary>
    /// True for IsCustom presets and for every deletable preset, so it covers both flagged presets
    /// and saved user presets.
    /// </summary>
    public bool IsCustomPresetSelected => SelectedPreset != null
        && (SelectedPreset.IsCustom || CanDeleteSelectedPreset);
    private bool _isCombinedWorkbook = true;
    /// <summary>
    /// IsCombinedWorkbook and IsSeparateFiles are two views of one field, suited to a pair of radio
    /// buttons. Each setter raises both names so the opposite option updates too; setting
    /// IsSeparateFiles to false makes the workbook combined.
    /// </summary>
    public bool IsCombinedWorkbook
    {
        get => _isCombinedWorkbook;
        set
        {
            _isCombinedWorkbook = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsSeparateFiles));
        }
    }

    public bool IsSeparateFiles
    {
        get => !_isCombinedWorkbook;
        set
        {
            _isCombinedWorkbook = !value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsCombinedWorkbook));
        }
    }

    private string _outputDirectory;
    public string OutputDirectory
    {
        get => _outputDirectory;
        set { _outputDirectory = value; OnPropertyChanged(); }
    }

    private string _customFileName;
    public string CustomFileName
    {
        get => _customFileName;
        set { _customFileName = value; OnPropertyChanged(); }
    }

    // ── FORMAT OPTIONS ──
    private bool _zebraStriping = true;
    /// <summary>
    /// Also raises PreviewZebraBg, because that value falls back to white when striping is off.
    /// </summary>
    public bool ZebraStriping
    {
        get => _zebraStriping;
        set { _zebraStriping = value; OnPropertyChanged(); OnPropertyChanged(nameof(PreviewZebraBg)); SaveSettings(); }
    }

    private bool _autoFitColumns = true;
    public bool AutoFitColumns
    {
        get => _autoFitColumns;
        set { _autoFitColumns = value; OnPropertyChanged(); SaveSettings(); }
    }

    private bool _boldHeaders = true;
    public bool BoldHeaders
    {
        get => _boldHeaders;
        set { _boldHeaders = value; OnPropertyChanged(); OnPropertyChanged(nameof(PreviewHeaderFontWeight)); SaveSettings(); }
    }

    private bool _showHorizontalGridlines = true;
    public bool ShowHorizontalGridlines
    {
        get => _showHorizontalGridlines;
        // Both gridline setters raise the thickness properties, because those are rebuilt from the
        // two flags on every read.
        set { _showHorizontalGridlines = value; OnPropertyChanged(); OnPropertyChanged(nameof(PreviewHeaderBorderThickness)); OnPropertyChanged(nameof(PreviewRowBorderThickness)); SaveSettings(); }
    }

    private bool _showVerticalGridlines = true;
    public bool ShowVerticalGridlines
    {
        get => _showVerticalGridlines;
        set { _showVerticalGridlines = value; OnPropertyChanged(); OnPropertyChanged(nameof(PreviewHeaderBorderThickness)); OnPropertyChanged(nameof(PreviewRowBorderThickness)); OnPropertyChanged(nameof(PreviewVerticalLineVisibility)); SaveSettings(); }
    }

    /// <summary>
    /// Header cells always keep top and bottom borders; only the side borders follow
    /// ShowVerticalGridlines, so with vertical lines off the thickness is (0,1,0,1).
    /// </summary>
    public System.Windows.Thickness PreviewHeaderBorderThickness => new System.Windows.Thickness(
        ShowVerticalGridlines ? 1 : 0,
        1,
        ShowVerticalGridlines ? 1 : 0,
        1);

    /// <summary>
    /// Row cells draw no top edge and rely on their bottom edge for horizontal lines, so adjacent
    /// rows do not double up. For example, horizontal on and vertical off gives (0,0,0,1), and both
    /// off gives (0,0,0,0).
    /// </summary>
    public System.Windows.Thickness PreviewRowBorderThickness => new System.Windows.Thickness(
        ShowVerticalGridlines ? 1 : 0,
        0,
        ShowVerticalGridlines ? 1 : 0,
        ShowHorizontalGridlines ? 1 : 0);

    public System.Windows.Visibility PreviewVerticalLineVisibility => ShowVerticalGridlines ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public System.Windows.FontWeight PreviewHeaderFontWeight => BoldHeaders ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;

    /// <summary>
    /// Uses the preset's zebra hex only when striping is on and a preset exists; otherwise it is
    /// white, so the alternate preview row matches the plain rows.
    /// </summary>
    public string PreviewZebraBg => ZebraStriping && SelectedPreset != null ? SelectedPreset.ZebraBgHex : "#FFFFFF";

    private ExcelTableAlignment _tableAlignment = ExcelTableAlignment.Center;

    // ── PREVIEW DATA TEXTS ──
    private string _previewScheduleTitle = "<Door Schedule>";
    /// <summary>
    /// The preview strings start with door-schedule sample values and are replaced by
    /// ConfigurePreviewColumns. Their setters are private, so only the preview methods change them.
    /// </summary>
    public string PreviewScheduleTitle
    {
        get => _previewScheduleTitle;
        private set { _previewScheduleTitle = value; OnPropertyChanged(); }
    }

    private string _previewCol1 = "Type Mark";
    public string PreviewCol1
    {
        get => _previewCol1;
        private set { _previewCol1 = value; OnPropertyChanged(); }
    }

    private string _previewCol2 = "Family and Type";
    public string PreviewCol2
    {
        get => _previewCol2;
        private set { _previewCol2 = value; OnPropertyChanged(); }
    }

    private string _previewCol3 = "Width";
    public string PreviewCol3
    {
        get => _previewCol3;
        private set { _previewCol3 = value; OnPropertyChanged(); }
    }

    private string _previewCol4 = "Count";
    public string PreviewCol4
    {
        get => _previewCol4;
        private set { _previewCol4 = value; OnPropertyChanged(); }
    }

    private string _previewRow1Col1 = "DA01";
    public string PreviewRow1Col1
    {
        get => _previewRow1Col1;
        private set { _previewRow1Col1 = value; OnPropertyChanged(); }
    }

    private string _previewRow1Col2 = "SINGLE STEEL DOOR: 900x2400";
    public string PreviewRow1Col2
    {
        get => _previewRow1Col2;
        private set { _previewRow1Col2 = value; OnPropertyChanged(); }
    }

    private string _previewRow1Col3 = "900";
    public string PreviewRow1Col3
    {
        get => _previewRow1Col3;
        private set { _previewRow1Col3 = value; OnPropertyChanged(); }
    }

    private string _previewRow1Col4 = "1";
    public string PreviewRow1Col4
    {
        get => _previewRow1Col4;
        private set { _previewRow1Col4 = value; OnPropertyChanged(); }
    }

    private string _previewRow2Col1 = "DA06";
    public string PreviewRow2Col1
    {
        get => _previewRow2Col1;
        private set { _previewRow2Col1 = value; OnPropertyChanged(); }
    }

    private string _previewRow2Col2 = "APG_Door-Interior-Single-Flush";
    public string PreviewRow2Col2
    {
        get => _previewRow2Col2;
        private set { _previewRow2Col2 = value; OnPropertyChanged(); }
    }

    private string _previewRow2Col3 = "749";
    public string PreviewRow2Col3
    {
        get => _previewRow2Col3;
        private set { _previewRow2Col3 = value; OnPropertyChanged(); }
    }

    private string _previewRow2Col4 = "1";
    public string PreviewRow2Col4
    {
        get => _previewRow2Col4;
        private set { _previewRow2Col4 = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// ConfigurePreviewColumns replaces this with the schedule's RowCount when that is positive,
    /// otherwise with 2 to match the two sample rows.
    /// </summary>
    private string _previewTotalCount = "2";
    public string PreviewTotalCount
    {
        get => _previewTotalCount;
        private set { _previewTotalCount = value; OnPropertyChanged(); }
    }

    private bool _includeHiddenId = true;
    public bool IncludeHiddenId
    {
        get => _includeHiddenId;
        set { _includeHiddenId = value; OnPropertyChanged(); }
    }

    private bool _autoSyncEnabled;
    public bool AutoSyncEnabled
    {
        get => _autoSyncEnabled;
        set
        {
            _autoSyncEnabled = value;
            OnPropertyChanged();
            // Toggling the flag also posts its new state to the status line.
            StatusMessage = value ? "Auto Sync enabled for linked schedules." : "Auto Sync disabled.";
        }
    }

    // ── STATUS & BUSY LOADING ──
    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set { _isBusy = value; OnPropertyChanged(); }
    }

    private string _statusMessage = "Ready. Select schedules to export or sync.";
    public string StatusMessage
    {
        get => _statusMessage;
        set { _statusMessage = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Counted on each read by scanning every schedule, including ones hidden by the search filter.
    /// Nothing caches the count, so the item handlers raise its change by name.
    /// </summary>
    public int SelectedCount => Schedules.Count(s => s.IsSelected);
    public string SelectionSummaryText => $"{SelectedCount} of {Schedules.Count} schedules selected";

    public ExcelTableAlignment TableAlignment
    {
        get => _tableAlignment;
        set
        {
            // The guard skips the notifications and the settings write when the same alignment is
            // chosen again, for example by clicking the option that is already checked.
            if (_tableAlignment != value)
            {
                _tableAlignment = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsAlignLeft));
                OnPropertyChanged(nameof(IsAlignCenter));
                OnPropertyChanged(nameof(IsAlignRight));
                OnPropertyChanged(nameof(PreviewHeaderAlignment));
                OnPropertyChanged(nameof(PreviewTextAlignment));
                OnPropertyChanged(nameof(PreviewNumericAlignment));
                // Saving here writes every current format option, not just alignment, because
                // SaveSettings rebuilds the whole settings object from the live properties.
                SaveSettings();
            }
        }
    }

    public bool IsAlignLeft
    {
        get => TableAlignment == ExcelTableAlignment.Left;
        // Setting false is ignored: radio buttons uncheck the old option as a side effect, and
        // acting on that would clear the new choice.
        set { if (value) TableAlignment = ExcelTableAlignment.Left; }
    }

    public bool IsAlignCenter
    {
        // Auto counts as centred, so a stored Auto value shows the centre option checked; choosing
        // that option then replaces Auto with Center.
        get => TableAlignment == ExcelTableAlignment.Center || TableAlignment == ExcelTableAlignment.Auto;
        set { if (value) TableAlignment = ExcelTableAlignment.Center; }
    }

    public bool IsAlignRight
    {
        get => TableAlignment == ExcelTableAlignment.Right;
        set { if (value) TableAlignment = ExcelTableAlignment.Right; }
    }

    /// <summary>
    /// Left and Right map straight across, while Center and Auto both fall to the default arm and
    /// centre; the text and numeric alignments below use the same mapping.
    /// </summary>
    public System.Windows.HorizontalAlignment PreviewHeaderAlignment => TableAlignment switch
    {
        ExcelTableAlignment.Left => System.Windows.HorizontalAlignment.Left,
        ExcelTableAlignment.Right => System.Windows.HorizontalAlignment.Right,
        _ => System.Windows.HorizontalAlignment.Center
    };

    public System.Windows.HorizontalAlignment PreviewTextAlignment => TableAlignment switch
    {
        ExcelTableAlignment.Left => System.Windows.HorizontalAlignment.Left,
        ExcelTableAlignment.Right => System.Windows.HorizontalAlignment.Right,
        _ => System.Windows.HorizontalAlignment.Center
    };

    public System.Windows.HorizontalAlignment PreviewNumericAlignment => TableAlignment switch
    {
        ExcelTableAlignment.Left => System.Windows.HorizontalAlignment.Left,
        ExcelTableAlignment.Right => System.Windows.HorizontalAlignment.Right,
        _ => System.Windows.HorizontalAlignment.Center
    };

    private ScheduleItemModel _selectedScheduleItem;
    /// <summary>
    /// Setting this re-runs UpdateActivePreviewSchedule, because an explicit row selection outranks
    /// checkbox state in the preview; setting null hands the preview back to the first checked
    /// schedule.
    /// </summary>
    public ScheduleItemModel SelectedScheduleItem
    {
        get => _selectedScheduleItem;
        set
        {
            _selectedScheduleItem = value;
            OnPropertyChanged();
            UpdateActivePreviewSchedule();
        }
    }

    // ── COMMANDS ──
    public ICommand SelectAllCommand { get; }
    public ICommand DeselectAllCommand { get; }
    public ICommand BrowseOutputCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand SyncRevitToExcelCommand { get; }
    public ICommand SyncExcelToRevitCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand PickTitleColorCommand { get; }
    public ICommand PickHeaderColorCommand { get; }
    public ICommand PickZebraColorCommand { get; }
    public ICommand PickBorderColorCommand { get; }
    public ICommand SaveCustomPresetCommand { get; }
    public ICommand DeleteCustomPresetCommand { get; }
    public ICommand SetAlignmentCommand { get; }

    public ScheduleSyncViewModel(Document doc, ExternalEvent exEvent, ScheduleExportHandler handler)
    {
        _doc = doc;
        _exEvent = exEvent;
        _handler = handler;

        // Settings go into backing fields, not properties, so loading raises no change events and
        // does not trigger SaveSettings through the TableAlignment setter.
        ScheduleExportSettings settings = ScheduleExportSettings.Load();
        _tableAlignment = settings.TableAlignment;
        _zebraStriping = settings.ZebraStriping;
        _autoFitColumns = settings.AutoFitColumns;
        _boldHeaders = settings.BoldHeaders;
        _showHorizontalGridlines = settings.ShowHorizontalGridlines;
        _showVerticalGridlines = settings.ShowVerticalGridlines;

        // Default path: User Desktop path / RalroLix_Schedules
        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        _outputDirectory = System.IO.Path.Combine(desktopPath, "RalroLix_Schedules");
        // A document titled Tower.rvt yields Tower_Schedules, since GetFileNameWithoutExtension
        // strips the last extension; with no document the name is Project_Schedules.
        _customFileName = doc != null ? System.IO.Path.GetFileNameWithoutExtension(doc.Title) + "_Schedules" : "Project_Schedules";

        // Load styling presets
        foreach (ExcelStylingPreset preset in ExcelStylingPreset.GetDefaultPresets())
        {
            Presets.Add(preset);
        }
        // Matches the saved name ignoring case; if nothing matches, the first preset is used. With
        // an empty list the field stays null, which every preset command checks for. The field is
        // written directly, so no change events fire here.
        _selectedPreset = Presets.FirstOrDefault(p => p.Name.Equals(settings.SelectedPresetName, StringComparison.OrdinalIgnoreCase)) ?? Presets.FirstOrDefault();

        // Load document schedules
        if (doc != null)
        {
            foreach (ScheduleItemModel item in ScheduleExporter.GetScheduleItems(doc))
            {
                // Each item gets a handler so ticking its checkbox refreshes the count, the
                // summary text and the preview; changes to other item properties are ignored.
                item.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == nameof(ScheduleItemModel.IsSelected))
                    {
                        OnPropertyChanged(nameof(SelectedCount));
                        OnPropertyChanged(nameof(SelectionSummaryText));
                        UpdateActivePreviewSchedule();
                    }
                };
                Schedules.Add(item);
            }
        }

        // Initialize CollectionViewSource for search filtering
        FilteredSchedules = CollectionViewSource.GetDefaultView(Schedules);
        // With SearchText still empty, every item passes, so the full list shows at first.
        FilteredSchedules.Filter = FilterScheduleItem;

        UpdateActivePreviewSchedule();

        // Assign command handlers
        SelectAllCommand = new RelayCommand(_ => SetAllSelected(true), null);
        DeselectAllCommand = new RelayCommand(_ => SetAllSelected(false), null);
        BrowseOutputCommand = new RelayCommand(_ => BrowseOutput(), null);
        ExportCommand = new RelayCommand(_ => ExecuteExport(), null);
        SyncRevitToExcelCommand = new RelayCommand(_ => ExecuteSyncRevitToExcel(), null);
        SyncExcelToRevitCommand = new RelayCommand(_ => ExecuteSyncExcelToRevit(), null);
        RefreshCommand = new RelayCommand(_ => RefreshSchedules(), null);
        PickTitleColorCommand = new RelayCommand(_ => PickTitleColor(), null);
        PickHeaderColorCommand = new RelayCommand(_ => PickHeaderColor(), null);
        PickZebraColorCommand = new RelayCommand(_ => PickZebraColor(), null);
        PickBorderColorCommand = new RelayCommand(_ => PickBorderColor(), null);
        SaveCustomPresetCommand = new RelayCommand(_ => SaveCustomPreset(), null);
        // Only delete has a CanExecute predicate, tied to CanDeleteSelectedPreset;
        // DeleteCustomPreset checks the same condition again.
        DeleteCustomPresetCommand = new RelayCommand(_ => DeleteCustomPreset(), _ => CanDeleteSelectedPreset);
        SetAlignmentCommand = new RelayCommand(p => SetTableAlignmentFromParam(p), null);
    }

    private void SetTableAlignmentFromParam(object p)
    {
        // A typed enum value is used directly. Anything else goes through ToString and a
        // case-insensitive parse, so "left" becomes Left. Null or unparsable values leave the
        // alignment unchanged.
        if (p is ExcelTableAlignment alignment)
        {
            TableAlignment = alignment;
        }
        else if (p != null && Enum.TryParse<ExcelTableAlignment>(p.ToString(), true, out ExcelTableAlignment parsed))
        {
            TableAlignment = parsed;
        }
    }

    private void SaveSettings()
    {
        // Any failure while persisting is swallowed, so the option change already applied stays
        // in effect.
        try
        {
            // A null selection stores a fixed default preset name, which the constructor's lookup
            // resolves on the next load.
            ScheduleExportSettings settings = new ScheduleExportSettings
            {
                TableAlignment = TableAlignment,
                ZebraStriping = ZebraStriping,
                AutoFitColumns = AutoFitColumns,
                BoldHeaders = BoldHeaders,
                ShowHorizontalGridlines = ShowHorizontalGridlines,
                ShowVerticalGridlines = ShowVerticalGridlines,
                SelectedPresetName = SelectedPreset?.Name ?? "RalroLix Teal"
            };
            settings.Save();
        }
        catch { }
    }

    // ── METHODS ──
    private bool FilterScheduleItem(object obj)
    {
        if (obj is ScheduleItemModel m)
        {
            if (string.IsNullOrWhiteSpace(SearchText))
                return true;

            // Matches a substring of Name or Category ignoring case, so a search for "door"
            // matches a Name of "A-Door Schedule". A null field yields a null int?, and null >= 0
            // is false, so missing fields simply do not match.
            return m.Name?.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   m.Category?.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        // Objects of any other type are hidden.
        return false;
    }

    private void SetAllSelected(bool selected)
    {
        // Items raise their own IsSelected changes to the handlers attached at load or refresh.
        // The two calls after the loop update the summary once more at the end.
        foreach (ScheduleItemModel item in Schedules)
        {
            item.IsSelected = selected;
        }
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectionSummaryText));
    }

    private void BrowseOutput()
    {
        using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
        {
            dialog.Description = "Select Destination Folder for Excel Schedules";
            // Opens the dialog at the current folder; Cancel leaves OutputDirectory untouched.
            dialog.SelectedPath = OutputDirectory;
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                OutputDirectory = dialog.SelectedPath;
            }
        }
    }

    private void ExecuteExport()
    {
        // Selection is read from Schedules, not the filtered view, so checked schedules hidden by
        // the search are still exported.
        List<ScheduleItemModel> targets = Schedules.Where(s => s.IsSelected).ToList();
        if (targets.Count == 0)
        {
            StatusMessage = "Please select at least one schedule to export.";
            return;
        }

        // IsBusy stays true until the request's OnCompleted runs, because only that callback
        // clears it.
        IsBusy = true;
        StatusMessage = "Exporting selected schedules to Excel...";

        // The boolean and alignment options are copied into the request now, so toggling them
        // after the click does not change this run.
        _handler.SetRequest(new ExportRequest
        {
            Action = ExportAction.Export,
            TargetSchedules = targets,
            OutputDirectory = OutputDirectory,
            CustomFileName = CustomFileName,
            CombinedWorkbook = IsCombinedWorkbook,
            Preset = SelectedPreset,
            ZebraStriping = ZebraStriping,
            AutoFitColumns = AutoFitColumns,
            ShowHorizontalGridlines = ShowHorizontalGridlines,
            ShowVerticalGridlines = ShowVerticalGridlines,
            Alignment = TableAlignment,
            OnCompleted = (result) =>
            {
                IsBusy = false;
                StatusMessage = result.Message;
            }
        });

        // Raise only queues the work: the export runs when Revit next calls the handler, and this
        // method returns at once.
        _exEvent.Raise();
    }

    private void ExecuteSyncRevitToExcel()
    {
        // Unlike export, an empty selection is not an error, because the fallback covers every
        // schedule with a LinkedFilePath. When some schedules are selected, they are sent even if
        // unlinked.
        List<ScheduleItemModel> targets = Schedules.Where(s => s.IsSelected).ToList();
        if (targets.Count == 0)
        {
            // If none selected, sync all linked ones
            targets = Schedules.Where(s => !string.IsNullOrEmpty(s.LinkedFilePath)).ToList();
        }

        if (targets.Count == 0)
        {
            StatusMessage = "No linked schedules selected to sync. Export them first or select linked schedules.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Syncing Revit schedules to Excel...";

        // Unlike the export request, this one carries styling options but no output folder or file
        // name.
        _handler.SetRequest(new ExportRequest
        {
            Action = ExportAction.SyncToExcel,
            TargetSchedules = targets,
            Preset = SelectedPreset,
            ZebraStriping = ZebraStriping,
            AutoFitColumns = AutoFitColumns,
            ShowHorizontalGridlines = ShowHorizontalGridlines,
            ShowVerticalGridlines = ShowVerticalGridlines,
            Alignment = TableAlignment,
            OnCompleted = (result) =>
            {
                IsBusy = false;
                StatusMessage = result.Message;
            }
        });

        _exEvent.Raise();
    }

    private void ExecuteSyncExcelToRevit()
    {
        List<ScheduleItemModel> targets = Schedules.Where(s => s.IsSelected).ToList();
        if (targets.Count == 0)
        {
            // If none selected, sync all linked ones
            targets = Schedules.Where(s => !string.IsNullOrEmpty(s.LinkedFilePath)).ToList();
        }

        if (targets.Count == 0)
        {
            StatusMessage = "No linked schedules selected to read from Excel.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Reading updates from Excel into Revit...";

        // The request carries only the action and the targets, with no styling options.
        _handler.SetRequest(new ExportRequest
        {
            Action = ExportAction.SyncFromExcel,
            TargetSchedules = targets,
            OnCompleted = (result) =>
            {
                IsBusy = false;
                StatusMessage = result.Message;
            }
        });

        _exEvent.Raise();
    }

    private void RefreshSchedules()
    {
        IsBusy = true;
        StatusMessage = "Refreshing schedule list...";

        // Refresh also goes through the external event, because the new list arrives in
        // result.FreshSchedules instead of being read here.
        _handler.SetRequest(new ExportRequest
        {
            Action = ExportAction.RefreshSchedules,
            OnCompleted = (result) =>
            {
                IsBusy = false;
                StatusMessage = result.Message;
                // A null FreshSchedules leaves the current list as it is; only the status message
                // changes.
                if (result.FreshSchedules != null)
                {
                    // Preserve existing selections
                    HashSet<long> selectedIds = new HashSet<long>(Schedules.Where(s => s.IsSelected).Select(s => s.ScheduleId));

                    // Clearing and re-adding replaces every item object, so selection is carried
                    // over by ScheduleId. If ids 101 and 205 were checked and the fresh list holds
                    // 101 and 300, only 101 comes back checked.
                    Schedules.Clear();
                    foreach (ScheduleItemModel item in result.FreshSchedules)
                    {
                        if (selectedIds.Contains(item.ScheduleId))
                        {
                            // This is set before the handler is attached, so restoring a selection
                            // raises no per-item updates; the calls after the loop refresh the
                            // counts and the preview once.
                            item.IsSelected = true;
                        }
                        item.PropertyChanged += (sender, args) =>
                        {
                            if (args.PropertyName == nameof(ScheduleItemModel.IsSelected))
                            {
                                OnPropertyChanged(nameof(SelectedCount));
                                OnPropertyChanged(nameof(SelectionSummaryText));
                                UpdateActivePreviewSchedule();
                            }
                        };
                        Schedules.Add(item);
                    }

                    FilteredSchedules?.Refresh();
                    OnPropertyChanged(nameof(SelectedCount));
                    OnPropertyChanged(nameof(SelectionSummaryText));
                    UpdateActivePreviewSchedule();
                }
            }
        });

        _exEvent.Raise();
    }

    private void PickTitleColor()
    {
        if (SelectedPreset == null) return;
        using (var dialog = new System.Windows.Forms.ColorDialog())
        {
            dialog.FullOpen = true;
            // Seeds the dialog with the preset's current colour; an unparsable hex is ignored and
            // the dialog keeps its default.
            try { dialog.Color = System.Drawing.ColorTranslator.FromHtml(SelectedPreset.TitleBgHex); } catch { }
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Written back as #RRGGBB with alpha dropped: R=255, G=128, B=0 gives #FF8000.
                SelectedPreset.TitleBgHex = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
            }
        }
    }

    /// <summary>
    /// Same pattern as PickTitleColor, applied to HeaderBgHex.
    /// </summary>
    private void PickHeaderColor()
    {
        if (SelectedPreset == null) return;
        using (var dialog = new System.Windows.Forms.ColorDialog())
        {
            dialog.FullOpen = true;
            try { dialog.Color = System.Drawing.ColorTranslator.FromHtml(SelectedPreset.HeaderBgHex); } catch { }
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                SelectedPreset.HeaderBgHex = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
            }
        }
    }

    /// <summary>
    /// Same pattern, applied to ZebraBgHex, which PreviewZebraBg also reads.
    /// </summary>
    private void PickZebraColor()
    {
        if (SelectedPreset == null) return;
        using (var dialog = new System.Windows.Forms.ColorDialog())
        {
            dialog.FullOpen = true;
            try { dialog.Color = System.Drawing.ColorTranslator.FromHtml(SelectedPreset.ZebraBgHex); } catch { }
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                SelectedPreset.ZebraBgHex = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
            }
        }
    }

    private void PickBorderColor()
    {
        if (SelectedPreset == null) return;
        using (var dialog = new System.Windows.Forms.ColorDialog())
        {
            dialog.FullOpen = true;
            try { dialog.Color = System.Drawing.ColorTranslator.FromHtml(SelectedPreset.BorderHex); } catch { }
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                SelectedPreset.BorderHex = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
            }
        }
    }

    /// <summary>
    /// A cancelled or blank name does nothing, and a built-in name is refused with a warning. An
    /// existing name is overwritten in place with the selected preset's colours; any other name
    /// creates a new preset.
    /// </summary>
    private void SaveCustomPreset()
    {
        if (SelectedPreset == null)
            return;

        var dialog = new Views.PresetNamePromptDialog("My Custom Preset");
        if (dialog.ShowDialog() == true)
        {
            string name = dialog.PresetName?.Trim();
            if (string.IsNullOrWhiteSpace(name))
                return;

            if (ExcelStylingPreset.IsBuiltInName(name))
            {
                System.Windows.MessageBox.Show(
                    $"Cannot overwrite built-in preset \"{name}\". Please choose a different name.\n\nلا يمكن استبدال الـ Presets الأساسية الخاصة بالإضافة.",
                    "Save Preset - RalroLix", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The match ignores case, so "my preset" overwrites "My Preset". It may find the
            // selected preset itself, in which case the copies change nothing and only the save
            // runs.
            ExcelStylingPreset existing = Presets.FirstOrDefault(p =>
                p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                existing.TitleBgHex = SelectedPreset.TitleBgHex;
                existing.TitleTextHex = SelectedPreset.TitleTextHex;
                existing.HeaderBgHex = SelectedPreset.HeaderBgHex;
                existing.ZebraBgHex = SelectedPreset.ZebraBgHex;
                existing.HeaderTextHex = SelectedPreset.HeaderTextHex;
                existing.BorderHex = SelectedPreset.BorderHex;

                // Reselecting moves the change handler to the overwritten preset and refreshes the
                // preview bindings.
                SelectedPreset = existing;
            }
            else
            {
                // The copy is flagged IsCustom = false, which lets it pass
                // CanDeleteSelectedPreset.
                ExcelStylingPreset newPreset = new ExcelStylingPreset
                {
                    Name = name,
                    TitleBgHex = SelectedPreset.TitleBgHex,
                    TitleTextHex = SelectedPreset.TitleTextHex,
                    HeaderBgHex = SelectedPreset.HeaderBgHex,
                    ZebraBgHex = SelectedPreset.ZebraBgHex,
                    HeaderTextHex = SelectedPreset.HeaderTextHex,
                    BorderHex = SelectedPreset.BorderHex,
                    IsCustom = false
                };

                // New presets go just before the first IsCustom entry, keeping flagged entries
                // last, so [A, B, C*] becomes [A, B, New, C*]. With none, FirstOrDefault returns
                // null, IndexOf gives -1, and the preset is appended.
                int insertIndex = Presets.IndexOf(Presets.FirstOrDefault(p => p.IsCustom));
                if (insertIndex >= 0)
                {
                    Presets.Insert(insertIndex, newPreset);
                }
                else
                {
                    Presets.Add(newPreset);
                }

                SelectedPreset = newPreset;
            }

            // The whole list, built-ins included, goes to SaveUserPresets after each save.
            ExcelStylingPreset.SaveUserPresets(Presets.ToList());
            StatusMessage = $"Saved preset '{name}' permanently.";
        }
    }

    private void DeleteCustomPreset()
    {
        // Repeats the command's CanExecute check, so a direct call cannot delete a built-in or
        // IsCustom preset.
        if (SelectedPreset == null || !CanDeleteSelectedPreset)
            return;

        string name = SelectedPreset.Name;

        var result = System.Windows.MessageBox.Show(
            $"Are you sure you want to delete the preset \"{name}\"?\n\nهل أنت متأكد من حذف الـ Preset \"{name}\"؟",
            "Delete Preset - RalroLix",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (result != System.Windows.MessageBoxResult.Yes)
            return;

        ExcelStylingPreset toRemove = SelectedPreset;
        // Removing first means the fallback search below cannot return the deleted preset; the
        // setter then unhooks it.
        Presets.Remove(toRemove);

        ExcelStylingPreset.SaveUserPresets(Presets.ToList());

        // Falls back to a fixed preset name by exact match, then to the first preset; with an
        // empty list SelectedPreset becomes null.
        SelectedPreset = Presets.FirstOrDefault(p => p.Name == "RalroLix Teal") ?? Presets.FirstOrDefault();
        StatusMessage = $"Preset \"{name}\" was deleted successfully.";
    }

    private void UpdateActivePreviewSchedule()
    {
        // Priority is the row chosen in the list, then the first checked schedule, then the first
        // schedule of all.
        var target = SelectedScheduleItem ?? Schedules.FirstOrDefault(s => s.IsSelected) ?? Schedules.FirstOrDefault();
        if (target != null)
        {
            PreviewScheduleTitle = "<" + target.Name + ">";
            ConfigurePreviewColumns(target);
        }
        else
        {
            // With no schedules only the title changes; the column and row texts keep their last
            // values.
            PreviewScheduleTitle = "<Schedule Preview>";
        }
    }

    private void ConfigurePreviewColumns(ScheduleItemModel target)
    {
        string cat = target.Category ?? "";
        string name = target.Name ?? "";

        // Keywords are tried in the order Door, Wall, Window, Room against Category or Name,
        // ignoring case, and the first hit wins. A schedule named "Door and Window Schedule" gets
        // the door layout. Only the total reflects the real schedule.
        if (cat.IndexOf("Door", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Door", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            PreviewCol1 = "Type Mark";
            PreviewCol2 = "Family and Type";
            PreviewCol3 = "Width";
            PreviewCol4 = "Count";
            PreviewRow1Col1 = "DA01"; PreviewRow1Col2 = "SINGLE STEEL DOOR: 900x2400"; PreviewRow1Col3 = "900"; PreviewRow1Col4 = "1";
            PreviewRow2Col1 = "DA06"; PreviewRow2Col2 = "APG_Door-Interior-Single-Flush"; PreviewRow2Col3 = "749"; PreviewRow2Col4 = "1";
            // A RowCount of zero or less falls back to 2, matching the two sample rows.
            PreviewTotalCount = target.RowCount > 0 ? target.RowCount.ToString() : "2";
        }
        else if (cat.IndexOf("Wall", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Wall", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            PreviewCol1 = "Type";
            PreviewCol2 = "Base Constraint";
            PreviewCol3 = "Length";
            PreviewCol4 = "Area";
            PreviewRow1Col1 = "Basic Wall - 200mm"; PreviewRow1Col2 = "Level 1"; PreviewRow1Col3 = "4500"; PreviewRow1Col4 = "13.5 m²";
            PreviewRow2Col1 = "Exterior - Brick"; PreviewRow2Col2 = "Level 1"; PreviewRow2Col3 = "6200"; PreviewRow2Col4 = "18.6 m²";
            PreviewTotalCount = target.RowCount > 0 ? target.RowCount.ToString() : "2";
        }
        else if (cat.IndexOf("Window", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Window", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            PreviewCol1 = "Type Mark";
            PreviewCol2 = "Family and Type";
            PreviewCol3 = "Width";
            PreviewCol4 = "Height";
            PreviewRow1Col1 = "W01"; PreviewRow1Col2 = "Fixed Window: 1200x1500"; PreviewRow1Col3 = "1200"; PreviewRow1Col4 = "1500";
            PreviewRow2Col1 = "W02"; PreviewRow2Col2 = "Double Hung: 900x1200"; PreviewRow2Col3 = "900"; PreviewRow2Col4 = "1200";
            PreviewTotalCount = target.RowCount > 0 ? target.RowCount.ToString() : "2";
        }
        else if (cat.IndexOf("Room", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Room", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            PreviewCol1 = "Number";
            PreviewCol2 = "Name";
            PreviewCol3 = "Level";
            PreviewCol4 = "Area";
            PreviewRow1Col1 = "101"; PreviewRow1Col2 = "Living Room"; PreviewRow1Col3 = "Level 1"; PreviewRow1Col4 = "28.5 m²";
            PreviewRow2Col1 = "102"; PreviewRow2Col2 = "Master Bedroom"; PreviewRow2Col3 = "Level 1"; PreviewRow2Col4 = "19.2 m²";
            PreviewTotalCount = target.RowCount > 0 ? target.RowCount.ToString() : "2";
        }
        else
        {
            // Schedules without any of the keywords get this generic layout.
            PreviewCol1 = "Mark";
            PreviewCol2 = "Description";
            PreviewCol3 = "Type";
            PreviewCol4 = "Count";
            PreviewRow1Col1 = "01"; PreviewRow1Col2 = "Component Item 01"; PreviewRow1Col3 = "Standard"; PreviewRow1Col4 = "1";
            PreviewRow2Col1 = "02"; PreviewRow2Col2 = "Component Item 02"; PreviewRow2Col3 = "Standard"; PreviewRow2Col4 = "1";
            PreviewTotalCount = target.RowCount > 0 ? target.RowCount.ToString() : "2";
        }
    }

    // ── INotifyPropertyChanged ──
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this with no
    /// argument; computed properties must be named explicitly.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string prop = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}
