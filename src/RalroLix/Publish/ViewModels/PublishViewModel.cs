/*
 * Drives a three-step publish wizard: step 0 picks sheets and views, step 1 picks export formats
 * and their settings, and step 2 lists the items to publish and runs the export. Anything that
 * touches the model goes through one shared ExportEventHandler and its ExternalEvent. Each request
 * (load data, save a View/Sheet Set, publish) writes its inputs and a callback onto the handler,
 * then calls Raise. Callbacks come back through RunOnUIThread and update the observable
 * collections the views bind to. Profiles capture the format flags, FormatSettings, NamingRule and
 * output folder; loading one pushes them back through the property setters so every dependent
 * binding is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RalroLix.Publish.Models;
using RalroLix.Publish.Views.Dialogs;
using ScheduleExport;

namespace RalroLix.Publish.ViewModels
{
    /// <summary>
    /// Holds all wizard state as bindable properties and commands. The SheetViewItem objects in
    /// AllSheets and AllViews are the single source of selection; DisplayedItems and ItemsToPublish
    /// only hold references to those same objects.
    /// </summary>
    public class PublishViewModel : BaseViewModel
    {
        /// <summary>
        /// Raised once per request after the handler's fields are filled in. The same event serves
        /// data loading, saving a View/Sheet Set and publishing, so PendingAction tells the handler
        /// which job to run.
        /// </summary>
        private readonly ExternalEvent _externalEvent;
        /// <summary>
        /// Receives the inputs for each request through its properties, which are assigned
        /// immediately before _externalEvent.Raise in every caller.
        /// </summary>
        private readonly ExportEventHandler _eventHandler;

        /// <summary>
        /// Wizard step, kept within 0..2 by the navigation commands and by the range check in
        /// GoToStepCommand.
        /// </summary>
        private int _currentStepIndex;
        private string _selectedViewSheetSet; // saved View/Sheet Set name filter
        private bool _isExporting;
        /// <summary>
        /// Set by CancelPublishCommand and read by the handler through the IsCancelledCheck lambda
        /// built in ExecutePublish; it is cleared again at the start of every publish.
        /// </summary>
        private bool _isCancelled;
        private double _exportProgressPercent;
        private bool _isNotificationVisible;
        private PublishProfile _selectedProfile;

        // Format selection boolean flags
        private bool _isPdfSelected = true;
        /// <summary>
        /// Each of the eight format flags maps to one ExportFormatType bit in
        /// GetSelectedFormatFlags. PDF starts checked, but LoadProfile overwrites all eight flags
        /// as soon as a profile is selected in the constructor.
        /// </summary>
        private bool _isDwgSelected;
        private bool _isDgnSelected;
        private bool _isDwfSelected;
        private bool _isNwcSelected;
        private bool _isIfcSelected;
        private bool _isImgSelected;
        private bool _isXmlSelected;

        // IFC export dynamic options
        public ObservableCollection<string> IfcSetups { get; } = new ObservableCollection<string> { "<In Session>", "Setup 1", "Setup 2" };
        /// <summary>
        /// These IFC choice lists are fixed strings in code for the option combo boxes; nothing
        /// here fills them from the model, and IfcPhases holds a single entry.
        /// </summary>
        public ObservableCollection<string> IfcVersions { get; } = new ObservableCollection<string> {
            "IFC 2x3 Coordination View 2.0",
            "IFC 2x3 Coordination View",
            "IFC 2x3 GSA Concept Design BIM 2010",
            "IFC 2x3 Basic Methodology",
            "IFC 2x2 Coordination View",
            "IFC4 Reference View",
            "IFC4 Design Transfer View"
        };
        public ObservableCollection<string> IfcFileTypes { get; } = new ObservableCollection<string> { "IFC", "IFC XML", "IFC ZIP" };
        public ObservableCollection<string> IfcPhases { get; } = new ObservableCollection<string> { "Default phase to export" };
        public ObservableCollection<string> IfcSpaceBoundariesOptions { get; } = new ObservableCollection<string> { "None", "1st Level", "2nd Level" };
        public ObservableCollection<string> IfcProjectOrigins { get; } = new ObservableCollection<string> { "Current Shared Coordinates", "Internal Origin", "Project Base Point", "Survey Point" };
        public ObservableCollection<string> IfcLinkedFilesOptions { get; } = new ObservableCollection<string> { "Do not export", "Export as separate IFCs" };
        public ObservableCollection<string> IfcDetailLevels { get; } = new ObservableCollection<string> { "Low", "Medium", "High", "Extra" };

        // DWF dynamic options
        public ObservableCollection<string> DwfPaperSizes { get; } = new ObservableCollection<string> { "Default", "A0", "A1", "A2", "A3", "A4", "ANSI A", "ANSI B", "ANSI C", "ANSI D", "ANSI E" };
        public ObservableCollection<string> DwfImageFormats { get; } = new ObservableCollection<string> { "Lossless", "Lossy (JPEG)" };
        public ObservableCollection<string> DwfImageQualities { get; } = new ObservableCollection<string> { "Default", "Low", "Medium", "High", "Presentation" };
        public ObservableCollection<string> DwfMarginTypes { get; } = new ObservableCollection<string> { "No Margin", "User Defined" };

        // IMG dynamic options
        public ObservableCollection<string> ImgFormatOptions { get; } = new ObservableCollection<string> { "PNG", "JPEG", "TIFF", "BMP", "TARGA" };
        /// <summary>
        /// Image raster choices use DPI_-prefixed strings, which is a different set from the PDF
        /// RasterQualityOptions list further down.
        /// </summary>
        public ObservableCollection<string> ImgRasterQualityOptions { get; } = new ObservableCollection<string> { "DPI_72", "DPI_150", "DPI_300", "DPI_600" };

        // XML mapping dynamic parameters
        private string _xmlParameterSearchText = "";
        /// <summary>
        /// The fields from here down hold the XML mapping editor's state: the picked available
        /// parameter, the picked mapping row, and the text boxes for a custom element and its
        /// value.
        /// </summary>
        private string _selectedXmlAvailableParameter;
        private XmlParameterMapping _selectedXmlParameterMapping;
        private string _newCustomXmlElement = "";
        private string _newCustomXmlValue = "";

        /// <summary>
        /// Setting a new step refreshes the step flags and navigation availability. Entering step 2
        /// also rebuilds ItemsToPublish from the current selection.
        /// </summary>
        public int CurrentStepIndex
        {
            get => _currentStepIndex;
            set
            {
                // SetProperty is used as the change test, so re-assigning the current step raises
                // nothing and does not refresh the publish list.
                if (SetProperty(ref _currentStepIndex, value))
                {
                    if (_currentStepIndex == 2) // Step 3: Items to Publish
                    {
                        RefreshItemsToPublish();
                    }
                    OnPropertyChanged(nameof(IsStep0));
                    OnPropertyChanged(nameof(IsStep1));
                    OnPropertyChanged(nameof(IsStep2));
                    OnPropertyChanged(nameof(CanGoBack));
                    OnPropertyChanged(nameof(CanGoNext));
                }
            }
        }

        /// <summary>
        /// Keeps ItemsToPublish in line with the checked sheets and views while keeping any order
        /// the user gave it. Items still selected stay in their current order and newly selected
        /// ones are appended after them. ExecutePublish uses this list as the export order when the
        /// wizard is on step 2.
        /// </summary>
        public void RefreshItemsToPublish()
        {
            // Runs before the early return, so every item's FormatsDisplay reflects the current
            // format choice even when the membership check finds nothing to change.
            UpdateFormatsDisplay();
            var selected = AllSheets.Where(s => s.IsSelected).Concat(AllViews.Where(v => v.IsSelected)).ToList();

            // Check if membership is exactly the same (preserving manual sorting and exactly matching lists)
            if (ItemsToPublish.Count > 0 && ItemsToPublish.Count == selected.Count && ItemsToPublish.All(it => selected.Contains(it)))
            {
                return; // Membership is identical, preserving manual sorting order and skipping notification refresh
            }

            // If membership changed, synchronize incrementally (preserves existing sorting and reuses existing items)
            var existingKept = ItemsToPublish.Where(it => selected.Contains(it)).ToList();
            var newItems = selected.Where(it => !existingKept.Contains(it)).ToList();

            // The list is cleared and refilled rather than edited in place, so bound views get a
            // reset followed by one add per item.
            ItemsToPublish.Clear();
            foreach (var item in existingKept.Concat(newItems))
            {
                ItemsToPublish.Add(item);
            }
        }

        public bool IsStep0 => CurrentStepIndex == 0;
        public bool IsStep1 => CurrentStepIndex == 1;
        public bool IsStep2 => CurrentStepIndex == 2;
        /// <summary>
        /// Both navigation flags also depend on IsExporting, which is why the IsExporting setter
        /// raises change notifications for them too.
        /// </summary>
        public bool CanGoBack => CurrentStepIndex > 0 && !IsExporting;
        public bool CanGoNext => CurrentStepIndex < 2 && !IsExporting;

        private string _searchFilterText = "";
        public string SearchFilterText
        {
            get => _searchFilterText;
            set
            {
                // Every change to the search text rebuilds DisplayedItems immediately; there is no
                // delay between keystrokes.
                if (SetProperty(ref _searchFilterText, value))
                {
                    ApplyItemFilter();
                }
            }
        }

        /// <summary>
        /// Any value other than "Sheets" or "Views" makes ApplyItemFilter show sheets and views
        /// together, not only the literal "All". The three Is…Filter properties below are the
        /// radio-button view of this string.
        /// </summary>
        private string _selectionFilterMode = "Sheets"; // "All", "Sheets", "Views"
        public string SelectionFilterMode
        {
            get => _selectionFilterMode;
            set
            {
                if (SetProperty(ref _selectionFilterMode, value))
                {
                    OnPropertyChanged(nameof(IsSheetsFilter));
                    OnPropertyChanged(nameof(IsViewsFilter));
                    OnPropertyChanged(nameof(IsAllFilter));
                    ApplyItemFilter();
                }
            }
        }

        public bool IsSheetsFilter
        {
            get => _selectionFilterMode == "Sheets";
            // The setter only acts on true. The radio button being unchecked sends false, and
            // ignoring it keeps the mode from being changed twice.
            set { if (value) SelectionFilterMode = "Sheets"; }
        }

        public bool IsViewsFilter
        {
            get => _selectionFilterMode == "Views";
            set { if (value) SelectionFilterMode = "Views"; }
        }

        public bool IsAllFilter
        {
            get => _selectionFilterMode == "All";
            set { if (value) SelectionFilterMode = "All"; }
        }

        public string SelectedViewSheetSet
        {
            get => _selectedViewSheetSet;
            set
            {
                // The set is only applied when the name changes, so choosing the already-selected
                // set again does not re-apply its selection.
                if (SetProperty(ref _selectedViewSheetSet, value))
                {
                    ApplySetSelection(value);
                }
            }
        }

        // Output directory and progress state
        private string _activeFormatTab = "PDF";
        /// <summary>
        /// Names the settings tab shown on the format step. SelectFormatTabCommand sets it from its
        /// parameter, and checking a format switches to that format's tab.
        /// </summary>
        public string ActiveFormatTab
        {
            get => _activeFormatTab;
            set => SetProperty(ref _activeFormatTab, value);
        }

        /// <summary>
        /// The constructor fills in a default folder under the user's Documents; a loaded profile
        /// with a non-empty OutputDirectory replaces it.
        /// </summary>
        private string _outputDirectory = "";
        public string OutputDirectory
        {
            get => _outputDirectory;
            set => SetProperty(ref _outputDirectory, value);
        }

        /// <summary>
        /// True from the moment ExecutePublish raises the event until OnExportCompleted runs. While
        /// it is true, step navigation and the start command are disabled and the cancel command is
        /// enabled.
        /// </summary>
        public bool IsExporting
        {
            get => _isExporting;
            set
            {
                if (SetProperty(ref _isExporting, value))
                {
                    OnPropertyChanged(nameof(CanGoBack));
                    OnPropertyChanged(nameof(CanGoNext));
                }
            }
        }

        public double ExportProgressPercent
        {
            get => _exportProgressPercent;
            set => SetProperty(ref _exportProgressPercent, value);
        }

        private string _progressStatusText = "Ready to publish";
        public string ProgressStatusText
        {
            get => _progressStatusText;
            set => SetProperty(ref _progressStatusText, value);
        }

        private string _notificationMessage = "";
        public string NotificationMessage
        {
            get => _notificationMessage;
            set => SetProperty(ref _notificationMessage, value);
        }

        public bool IsNotificationVisible
        {
            get => _isNotificationVisible;
            set => SetProperty(ref _isNotificationVisible, value);
        }

        private ExportFormatSettings _formatSettings = new ExportFormatSettings();
        /// <summary>
        /// Replacing the whole settings object, as LoadProfile does, re-raises every wrapper
        /// property below and reloads the XML mapping list from the new object.
        /// </summary>
        public ExportFormatSettings FormatSettings
        {
            get => _formatSettings;
            set
            {
                if (SetProperty(ref _formatSettings, value))
                {
                    NotifyFormatSettingsProperties();
                }
            }
        }

        // PDF Settings dynamic properties
        public bool IsPdfPlacementCenter
        {
            // Each pair of Is…/Is… properties below is two radio buttons over one bool in
            // FormatSettings. Each getter reads the bool and each setter writes it only when it
            // would change. While FormatSettings is null, the getters fall back to the defaults
            // after ?? and the setters do nothing.
            get => FormatSettings?.PdfCenter ?? true;
            set { if (FormatSettings != null && FormatSettings.PdfCenter != value) { FormatSettings.PdfCenter = value; OnPropertyChanged(nameof(IsPdfPlacementCenter)); OnPropertyChanged(nameof(IsPdfPlacementOffset)); } }
        }

        public bool IsPdfPlacementOffset
        {
            get => !(FormatSettings?.PdfCenter ?? true);
            // Example: PdfCenter is true and the user picks Offset, so value is true and PdfCenter
            // == value holds, and PdfCenter becomes false. Center's radio then receives false,
            // finds PdfCenter already false, and does nothing.
            set { if (FormatSettings != null && FormatSettings.PdfCenter == value) { FormatSettings.PdfCenter = !value; OnPropertyChanged(nameof(IsPdfPlacementOffset)); OnPropertyChanged(nameof(IsPdfPlacementCenter)); } }
        }

        public bool IsPdfZoomFit
        {
            get => FormatSettings?.PdfFitToPage ?? false;
            set { if (FormatSettings != null && FormatSettings.PdfFitToPage != value) { FormatSettings.PdfFitToPage = value; OnPropertyChanged(nameof(IsPdfZoomFit)); OnPropertyChanged(nameof(IsPdfZoom100)); } }
        }

        public bool IsPdfZoom100
        {
            get => !(FormatSettings?.PdfFitToPage ?? false);
            set { if (FormatSettings != null && FormatSettings.PdfFitToPage == value) { FormatSettings.PdfFitToPage = !value; OnPropertyChanged(nameof(IsPdfZoom100)); OnPropertyChanged(nameof(IsPdfZoomFit)); } }
        }

        public bool IsPdfVector
        {
            get => FormatSettings?.PdfVectorProcessing ?? true;
            set { if (FormatSettings != null && FormatSettings.PdfVectorProcessing != value) { FormatSettings.PdfVectorProcessing = value; OnPropertyChanged(nameof(IsPdfVector)); OnPropertyChanged(nameof(IsPdfRaster)); } }
        }

        public bool IsPdfRaster
        {
            get => !(FormatSettings?.PdfVectorProcessing ?? true);
            set { if (FormatSettings != null && FormatSettings.PdfVectorProcessing == value) { FormatSettings.PdfVectorProcessing = !value; OnPropertyChanged(nameof(IsPdfRaster)); OnPropertyChanged(nameof(IsPdfVector)); } }
        }

        public bool IsPdfSeparateFiles
        {
            get => !(FormatSettings?.PdfCombineFiles ?? false);
            // Separate files is the negation of PdfCombineFiles, so the two properties can never
            // both read true.
            set { if (FormatSettings != null && FormatSettings.PdfCombineFiles == value) { FormatSettings.PdfCombineFiles = !value; OnPropertyChanged(nameof(IsPdfSeparateFiles)); OnPropertyChanged(nameof(IsPdfCombinedFile)); } }
        }

        public bool IsPdfCombinedFile
        {
            get => FormatSettings?.PdfCombineFiles ?? false;
            set { if (FormatSettings != null && FormatSettings.PdfCombineFiles != value) { FormatSettings.PdfCombineFiles = value; OnPropertyChanged(nameof(IsPdfCombinedFile)); OnPropertyChanged(nameof(IsPdfSeparateFiles)); } }
        }

        public string SelectedPdfRasterQuality
        {
            // With no settings object, the combo shows "Presentation"; that string is also in
            // RasterQualityOptions, so the box still has a valid item.
            get => FormatSettings?.PdfRasterQuality ?? "Presentation";
            set { if (FormatSettings != null && FormatSettings.PdfRasterQuality != value) { FormatSettings.PdfRasterQuality = value; OnPropertyChanged(nameof(SelectedPdfRasterQuality)); } }
        }

        public string SelectedPdfColors
        {
            get => FormatSettings?.PdfColors ?? "Color";
            set { if (FormatSettings != null && FormatSettings.PdfColors != value) { FormatSettings.PdfColors = value; OnPropertyChanged(nameof(SelectedPdfColors)); } }
        }

        // DWF Settings dynamic properties
        public bool IsDwfFormatDwf
        {
            // DWF/DWFx is stored as a string rather than a bool. Only the radio that turns on
            // writes it, and the setter does not compare before writing, so it raises both
            // notifications every time it is checked.
            get => (FormatSettings?.DwfFormat ?? "DWF") == "DWF";
            set { if (value && FormatSettings != null) { FormatSettings.DwfFormat = "DWF"; OnPropertyChanged(nameof(IsDwfFormatDwf)); OnPropertyChanged(nameof(IsDwfFormatDwfx)); } }
        }

        public bool IsDwfFormatDwfx
        {
            get => (FormatSettings?.DwfFormat ?? "DWF") == "DWFx";
            set { if (value && FormatSettings != null) { FormatSettings.DwfFormat = "DWFx"; OnPropertyChanged(nameof(IsDwfFormatDwfx)); OnPropertyChanged(nameof(IsDwfFormatDwf)); } }
        }



        public bool IsDwfZoomFit
        {
            get => FormatSettings?.DwfFitToPage ?? true;
            set { if (FormatSettings != null && FormatSettings.DwfFitToPage != value) { FormatSettings.DwfFitToPage = value; OnPropertyChanged(nameof(IsDwfZoomFit)); OnPropertyChanged(nameof(IsDwfZoomPercent)); } }
        }

        public bool IsDwfZoomPercent
        {
            get => !(FormatSettings?.DwfFitToPage ?? true);
            set { if (FormatSettings != null && FormatSettings.DwfFitToPage == value) { FormatSettings.DwfFitToPage = !value; OnPropertyChanged(nameof(IsDwfZoomPercent)); OnPropertyChanged(nameof(IsDwfZoomFit)); } }
        }

        public bool IsDwfPlacementCenter
        {
            // The DWF placement falls back to offset (false) when settings are missing, while the
            // PDF placement falls back to center.
            get => FormatSettings?.DwfCenter ?? false;
            set { if (FormatSettings != null && FormatSettings.DwfCenter != value) { FormatSettings.DwfCenter = value; OnPropertyChanged(nameof(IsDwfPlacementCenter)); OnPropertyChanged(nameof(IsDwfPlacementOffset)); } }
        }

        public bool IsDwfPlacementOffset
        {
            get => !(FormatSettings?.DwfCenter ?? false);
            set { if (FormatSettings != null && FormatSettings.DwfCenter == value) { FormatSettings.DwfCenter = !value; OnPropertyChanged(nameof(IsDwfPlacementOffset)); OnPropertyChanged(nameof(IsDwfPlacementCenter)); } }
        }

        public bool IsDwfVector
        {
            get => FormatSettings?.DwfVectorProcessing ?? false;
            set { if (FormatSettings != null && FormatSettings.DwfVectorProcessing != value) { FormatSettings.DwfVectorProcessing = value; OnPropertyChanged(nameof(IsDwfVector)); OnPropertyChanged(nameof(IsDwfRaster)); } }
        }

        public bool IsDwfRaster
        {
            get => !(FormatSettings?.DwfVectorProcessing ?? false);
            set { if (FormatSettings != null && FormatSettings.DwfVectorProcessing == value) { FormatSettings.DwfVectorProcessing = !value; OnPropertyChanged(nameof(IsDwfRaster)); OnPropertyChanged(nameof(IsDwfVector)); } }
        }

        public bool IsDwfSeparateFiles
        {
            get => !(FormatSettings?.DwfCombineFiles ?? false);
            set { if (FormatSettings != null && FormatSettings.DwfCombineFiles == value) { FormatSettings.DwfCombineFiles = !value; OnPropertyChanged(nameof(IsDwfSeparateFiles)); OnPropertyChanged(nameof(IsDwfCombinedFile)); } }
        }

        public bool IsDwfCombinedFile
        {
            get => FormatSettings?.DwfCombineFiles ?? false;
            set { if (FormatSettings != null && FormatSettings.DwfCombineFiles != value) { FormatSettings.DwfCombineFiles = value; OnPropertyChanged(nameof(IsDwfCombinedFile)); OnPropertyChanged(nameof(IsDwfSeparateFiles)); } }
        }

        // IFC auxiliary file properties
        public string IfcUserDefinedPsetsPath
        {
            get => FormatSettings?.IfcUserDefinedPsetsPath ?? "";
            // The IFC file paths have no equality check, so every assignment raises a
            // notification. They are normally set by the browse commands in the constructor.
            set { if (FormatSettings != null) { FormatSettings.IfcUserDefinedPsetsPath = value; OnPropertyChanged(nameof(IfcUserDefinedPsetsPath)); } }
        }

        public string IfcParameterMappingTablePath
        {
            get => FormatSettings?.IfcParameterMappingTablePath ?? "";
            set { if (FormatSettings != null) { FormatSettings.IfcParameterMappingTablePath = value; OnPropertyChanged(nameof(IfcParameterMappingTablePath)); } }
        }

        // XML Export Settings dynamic properties
        public bool IsXmlExportTypeDocument
        {
            // The XML export type and source type follow the same string-backed radio pattern as
            // the DWF format, defaulting to "Document" and "Sheets".
            get => (FormatSettings?.XmlExportType ?? "Document") == "Document";
            set { if (value && FormatSettings != null) { FormatSettings.XmlExportType = "Document"; OnPropertyChanged(nameof(IsXmlExportTypeDocument)); OnPropertyChanged(nameof(IsXmlExportTypeFragments)); } }
        }

        public bool IsXmlExportTypeFragments
        {
            get => (FormatSettings?.XmlExportType ?? "Document") == "Fragments";
            set { if (value && FormatSettings != null) { FormatSettings.XmlExportType = "Fragments"; OnPropertyChanged(nameof(IsXmlExportTypeFragments)); OnPropertyChanged(nameof(IsXmlExportTypeDocument)); } }
        }

        public bool IsXmlSourceSheets
        {
            get => (FormatSettings?.XmlSourceType ?? "Sheets") == "Sheets";
            set { if (value && FormatSettings != null) { FormatSettings.XmlSourceType = "Sheets"; OnPropertyChanged(nameof(IsXmlSourceSheets)); OnPropertyChanged(nameof(IsXmlSourceViews)); } }
        }

        public bool IsXmlSourceViews
        {
            get => (FormatSettings?.XmlSourceType ?? "Sheets") == "Views";
            set { if (value && FormatSettings != null) { FormatSettings.XmlSourceType = "Views"; OnPropertyChanged(nameof(IsXmlSourceViews)); OnPropertyChanged(nameof(IsXmlSourceSheets)); } }
        }

        public string XmlParameterSearchText
        {
            get => _xmlParameterSearchText;
            set
            {
                // Refilters XmlFilteredParameters from AllXmlAvailableParameters as the search
                // text changes.
                if (SetProperty(ref _xmlParameterSearchText, value))
                {
                    UpdateXmlFilteredParameters();
                }
            }
        }

        public string SelectedXmlAvailableParameter
        {
            get => _selectedXmlAvailableParameter;
            set => SetProperty(ref _selectedXmlAvailableParameter, value);
        }

        public XmlParameterMapping SelectedXmlParameterMapping
        {
            get => _selectedXmlParameterMapping;
            set => SetProperty(ref _selectedXmlParameterMapping, value);
        }

        public string NewCustomXmlElement
        {
            get => _newCustomXmlElement;
            set => SetProperty(ref _newCustomXmlElement, value);
        }

        public string NewCustomXmlValue
        {
            get => _newCustomXmlValue;
            set => SetProperty(ref _newCustomXmlValue, value);
        }

        // IMG Export Settings dynamic properties
        public bool IsImgFitTo
        {
            // Unlike the PDF and DWF pairs, the IMG options store each side in its own field.
            // ImgFitTo/ImgZoomTo and ImgCombineHtml/ImgCreateSeparate are written as opposites
            // together, while the getters read only ImgFitTo and ImgCombineHtml.
            get => FormatSettings?.ImgFitTo ?? true;
            set
            {
                if (FormatSettings != null && FormatSettings.ImgFitTo != value)
                {
                    FormatSettings.ImgFitTo = value;
                    // Keeps ImgZoomTo the opposite of ImgFitTo, since both fields are stored in
                    // FormatSettings.
                    FormatSettings.ImgZoomTo = !value;
                    OnPropertyChanged(nameof(IsImgFitTo));
                    OnPropertyChanged(nameof(IsImgZoomTo));
                }
            }
        }

        public bool IsImgZoomTo
        {
            get => !(FormatSettings?.ImgFitTo ?? true);
            set
            {
                if (FormatSettings != null && FormatSettings.ImgFitTo == value)
                {
                    FormatSettings.ImgFitTo = !value;
                    FormatSettings.ImgZoomTo = value;
                    OnPropertyChanged(nameof(IsImgZoomTo));
                    OnPropertyChanged(nameof(IsImgFitTo));
                }
            }
        }

        public bool IsImgFitDirectionHorizontal
        {
            get => (FormatSettings?.ImgFitDirection ?? "Horizontal") == "Horizontal";
            set
            {
                if (value && FormatSettings != null)
                {
                    FormatSettings.ImgFitDirection = "Horizontal";
                    OnPropertyChanged(nameof(IsImgFitDirectionHorizontal));
                    OnPropertyChanged(nameof(IsImgFitDirectionVertical));
                }
            }
        }

        public bool IsImgFitDirectionVertical
        {
            get => (FormatSettings?.ImgFitDirection ?? "Horizontal") == "Vertical";
            set
            {
                if (value && FormatSettings != null)
                {
                    FormatSettings.ImgFitDirection = "Vertical";
                    OnPropertyChanged(nameof(IsImgFitDirectionVertical));
                    OnPropertyChanged(nameof(IsImgFitDirectionHorizontal));
                }
            }
        }

        public bool IsImgCreateSeparate
        {
            get => !(FormatSettings?.ImgCombineHtml ?? false);
            set
            {
                if (FormatSettings != null && FormatSettings.ImgCombineHtml == value)
                {
                    FormatSettings.ImgCombineHtml = !value;
                    // ImgCreateSeparate is written alongside ImgCombineHtml so that the two stored
                    // flags never agree.
                    FormatSettings.ImgCreateSeparate = value;
                    OnPropertyChanged(nameof(IsImgCreateSeparate));
                    OnPropertyChanged(nameof(IsImgCombineHtml));
                }
            }
        }

        public bool IsImgCombineHtml
        {
            get => FormatSettings?.ImgCombineHtml ?? false;
            set
            {
                if (FormatSettings != null && FormatSettings.ImgCombineHtml != value)
                {
                    FormatSettings.ImgCombineHtml = value;
                    FormatSettings.ImgCreateSeparate = !value;
                    OnPropertyChanged(nameof(IsImgCombineHtml));
                    OnPropertyChanged(nameof(IsImgCreateSeparate));
                }
            }
        }

        /// <summary>
        /// Raises a change for every wrapper over FormatSettings so that bindings re-read the new
        /// object after it has been swapped. Any new wrapper property has to be added here, or it
        /// will show stale values after a profile load.
        /// </summary>
        public void NotifyFormatSettingsProperties()
        {
            OnPropertyChanged(nameof(IsPdfPlacementCenter));
            OnPropertyChanged(nameof(IsPdfPlacementOffset));
            OnPropertyChanged(nameof(IsPdfZoomFit));
            OnPropertyChanged(nameof(IsPdfZoom100));
            OnPropertyChanged(nameof(IsPdfVector));
            OnPropertyChanged(nameof(IsPdfRaster));
            OnPropertyChanged(nameof(IsPdfSeparateFiles));
            OnPropertyChanged(nameof(IsPdfCombinedFile));
            OnPropertyChanged(nameof(SelectedPdfRasterQuality));
            OnPropertyChanged(nameof(SelectedPdfColors));

            OnPropertyChanged(nameof(IsDwfFormatDwf));
            OnPropertyChanged(nameof(IsDwfFormatDwfx));
            OnPropertyChanged(nameof(IsDwfZoomFit));
            OnPropertyChanged(nameof(IsDwfZoomPercent));
            OnPropertyChanged(nameof(IsDwfPlacementCenter));
            OnPropertyChanged(nameof(IsDwfPlacementOffset));
            OnPropertyChanged(nameof(IsDwfVector));
            OnPropertyChanged(nameof(IsDwfRaster));
            OnPropertyChanged(nameof(IsDwfSeparateFiles));
            OnPropertyChanged(nameof(IsDwfCombinedFile));

            OnPropertyChanged(nameof(IfcUserDefinedPsetsPath));
            OnPropertyChanged(nameof(IfcParameterMappingTablePath));

            OnPropertyChanged(nameof(IsXmlExportTypeDocument));
            OnPropertyChanged(nameof(IsXmlExportTypeFragments));
            OnPropertyChanged(nameof(IsXmlSourceSheets));
            OnPropertyChanged(nameof(IsXmlSourceViews));

            OnPropertyChanged(nameof(IsImgFitTo));
            OnPropertyChanged(nameof(IsImgZoomTo));
            OnPropertyChanged(nameof(IsImgFitDirectionHorizontal));
            OnPropertyChanged(nameof(IsImgFitDirectionVertical));
            OnPropertyChanged(nameof(IsImgCreateSeparate));
            OnPropertyChanged(nameof(IsImgCombineHtml));

            // Runs last so that the mapping list shown in the XML tab is rebuilt from the settings
            // object that was just installed.
            SyncXmlMappingsFromSettings();
        }

        private NamingRuleConfig _namingRule = NamingRuleConfig.CreateDefault();
        public NamingRuleConfig NamingRule
        {
            get => _namingRule;
            set
            {
                // A new NamingRule object immediately recomputes CustomFileName on every loaded
                // sheet and view. Editing fields inside the existing object does not reach this
                // setter.
                if (SetProperty(ref _namingRule, value))
                {
                    UpdateAllCustomFileNames();
                }
            }
        }

        public ObservableCollection<SheetViewItem> AllSheets { get; } = new ObservableCollection<SheetViewItem>();
        public ObservableCollection<SheetViewItem> AllViews { get; } = new ObservableCollection<SheetViewItem>();
        public ObservableCollection<SheetViewItem> DisplayedItems { get; } = new ObservableCollection<SheetViewItem>();
        public ObservableCollection<SheetViewItem> ItemsToPublish { get; } = new ObservableCollection<SheetViewItem>();
        public ObservableCollection<string> ViewSheetSetNames { get; } = new ObservableCollection<string>();
        public ObservableCollection<PublishProfile> Profiles { get; } = new ObservableCollection<PublishProfile>();

        public PublishProfile SelectedProfile
        {
            get => _selectedProfile;
            set
            {
                if (SetProperty(ref _selectedProfile, value))
                {
                    // A non-null profile pushes its saved formats, settings, naming rule and
                    // folder into the wizard. Clearing the selection to null leaves the current
                    // settings in place.
                    if (value != null)
                    {
                        LoadProfile(value);
                    }
                }
            }
        }

        public bool IsPdfSelected
        {
            get => _isPdfSelected;
            set
            {
                if (SetProperty(ref _isPdfSelected, value))
                {
                    UpdateFormatsDisplay();
                    // Checking a format moves the settings tab to that format. Unchecking it
                    // leaves the tab where it is but still refreshes FormatsDisplay on every item.
                    if (value) ActiveFormatTab = "PDF";
                }
            }
        }

        public bool IsDwgSelected
        {
            get => _isDwgSelected;
            set
            {
                if (SetProperty(ref _isDwgSelected, value))
                {
                    UpdateFormatsDisplay();
                    if (value) ActiveFormatTab = "DWG";
                }
            }
        }

        public bool IsDgnSelected
        {
            get => _isDgnSelected;
            set
            {
                if (SetProperty(ref _isDgnSelected, value))
                {
                    UpdateFormatsDisplay();
                    if (value) ActiveFormatTab = "DGN";
                }
            }
        }

        public bool IsDwfSelected
        {
            get => _isDwfSelected;
            set
            {
                if (SetProperty(ref _isDwfSelected, value))
                {
                    UpdateFormatsDisplay();
                    if (value) ActiveFormatTab = "DWF";
                }
            }
        }

        public bool IsNwcSelected
        {
            get => _isNwcSelected;
            set
            {
                if (SetProperty(ref _isNwcSelected, value))
                {
                    UpdateFormatsDisplay();
                    if (value) ActiveFormatTab = "NWC";
                }
            }
        }

        public bool IsIfcSelected
        {
            get => _isIfcSelected;
            set
            {
                if (SetProperty(ref _isIfcSelected, value))
                {
                    UpdateFormatsDisplay();
                    if (value) ActiveFormatTab = "IFC";
                }
            }
        }

        public bool IsImgSelected
        {
            get => _isImgSelected;
            set
            {
                if (SetProperty(ref _isImgSelected, value))
                {
                    UpdateFormatsDisplay();
                    if (value) ActiveFormatTab = "IMG";
                }
            }
        }

        public bool IsXmlSelected
        {
            get => _isXmlSelected;
            set
            {
                if (SetProperty(ref _isXmlSelected, value))
                {
                    UpdateFormatsDisplay();
                    if (value) ActiveFormatTab = "XML";
                }
            }
        }

        // View / Sheet Sets lookup
        private Dictionary<string, List<int>> _viewSheetSetMap = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// XmlFilteredParameters is the searched view of AllXmlAvailableParameters.
        /// XmlParameterMappings is the ordered list of chosen mappings and is mirrored into
        /// FormatSettings.XmlParameterMappings.
        /// </summary>
        public ObservableCollection<string> XmlFilteredParameters { get; } = new ObservableCollection<string>();
        public ObservableCollection<XmlParameterMapping> XmlParameterMappings { get; } = new ObservableCollection<XmlParameterMapping>();
        /// <summary>
        /// Starts with the built-in names from InitDefaultXmlParameters. Each data load appends the
        /// model's parameter names that are not already present, so the list grows across reloads
        /// and never shrinks.
        /// </summary>
        public List<string> AllXmlAvailableParameters { get; set; } = new List<string>();
        /// <summary>
        /// Replaced on each data load, and passed to the naming rule dialog as the parameters the
        /// user can pick from.
        /// </summary>
        public List<string> AvailableParameters { get; set; } = new List<string>();

        // Project Info properties
        public string ProjectName { get; set; } = string.Empty;
        /// <summary>
        /// Model-level project values, used in UpdateAllCustomFileNames to fill items whose own
        /// ProjectName or ProjectNumber is empty.
        /// </summary>
        public string ProjectNumber { get; set; } = string.Empty;

        // Step 2 & 3 aggregates
        public int TotalSelectedCount => AllSheets.Count(s => s.IsSelected) + AllViews.Count(v => v.IsSelected);
        /// <summary>
        /// These counts are recomputed from the item collections on every read.
        /// UpdateSelectionStats only tells bindings to read them again.
        /// </summary>
        public int SelectedSheetsCount => AllSheets.Count(s => s.IsSelected);
        public int SelectedViewsCount => AllViews.Count(v => v.IsSelected);
        public int TotalItemsCount => AllSheets.Count + AllViews.Count;

        /// <summary>
        /// Example: 3 checked sheets and 2 checked views give "3 sheets and 2 views selected.
        /// Total: 5".
        /// </summary>
        public string SelectionSummaryText => $"{SelectedSheetsCount} sheets and {SelectedViewsCount} views selected. Total: {TotalSelectedCount}";

        // Commands
        public ICommand NextStepCommand { get; }
        /// <summary>
        /// All commands are assigned once in the constructor and never replaced.
        /// </summary>
        public ICommand BackStepCommand { get; }
        public ICommand GoToStepCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand DeselectAllCommand { get; }
        public ICommand SelectFormatTabCommand { get; }
        public ICommand BrowseFolderCommand { get; }
        public ICommand OpenNamingRuleBuilderCommand { get; }
        public ICommand SaveViewSheetSetCommand { get; }
        public ICommand StartPublishCommand { get; }
        public ICommand CancelPublishCommand { get; }
        public ICommand RefreshDataCommand { get; }
        public ICommand SaveCurrentProfileCommand { get; }
        public ICommand NewProfileCommand { get; }
        public ICommand RenameProfileCommand { get; }
        public ICommand ImportProfileCommand { get; }
        public ICommand DeleteProfileCommand { get; }
        public ICommand DismissNotificationCommand { get; }

        /// <summary>
        /// Choices for the PDF raster quality and colour combo boxes; their defaults in the
        /// wrappers above, "Presentation" and "Color", are among these entries.
        /// </summary>
        public ObservableCollection<string> RasterQualityOptions { get; } = new ObservableCollection<string>
        {
            "Low", "Medium", "High", "Presentation"
        };
        public ObservableCollection<string> ColorOptions { get; } = new ObservableCollection<string>
        {
            "Color", "Gray Scale", "Black Line"
        };

        // IFC browse commands
        public ICommand BrowseIfcUserDefinedPsetsCommand { get; }
        public ICommand BrowseIfcParameterMappingCommand { get; }

        // XML parameter commands
        public ICommand AddXmlParameterCommand { get; }
        public ICommand RemoveXmlParameterCommand { get; }
        public ICommand AddCustomXmlElementCommand { get; }
        public ICommand MoveXmlMappingUpCommand { get; }
        public ICommand MoveXmlMappingDownCommand { get; }
        public ICommand MoveXmlMappingTopCommand { get; }
        public ICommand MoveXmlMappingBottomCommand { get; }
        public ICommand ResetXmlMappingsCommand { get; }

        /// <summary>
        /// The order matters here. The default folder and XML parameters are set first and the
        /// commands are built next. Loading profiles and selecting one then runs LoadProfile over
        /// those defaults. Only then is the model data requested, so the first naming rule update
        /// runs while AllSheets and AllViews are still empty.
        /// </summary>
        public PublishViewModel(ExternalEvent externalEvent, ExportEventHandler eventHandler)
        {
            _externalEvent = externalEvent;
            _eventHandler = eventHandler;

            // Initialize default output directory under user's Documents
            OutputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RalroLix_Exports");

            // Initialize XML parameters
            InitDefaultXmlParameters();

            // The bounds checks keep the index within 0..2. The buttons' enabled state comes from
            // CanGoNext and CanGoBack rather than from these commands.
            NextStepCommand = new RelayCommand(_ =>
            {
                if (CurrentStepIndex < 2) CurrentStepIndex++;
            });

            BackStepCommand = new RelayCommand(_ =>
            {
                if (CurrentStepIndex > 0) CurrentStepIndex--;
            });

            // The step arrives as a command parameter, so it is parsed from its string form. "1"
            // and 1 both work, while out-of-range values, unparsable values and any request made
            // during an export are ignored.
            GoToStepCommand = new RelayCommand(step =>
            {
                if (int.TryParse(step?.ToString(), out int idx) && idx >= 0 && idx <= 2 && !IsExporting)
                {
                    CurrentStepIndex = idx;
                }
            });

            // Acts only on DisplayedItems, so items hidden by the filter or search keep their
            // current selection.
            SelectAllCommand = new RelayCommand(_ =>
            {
                foreach (var item in DisplayedItems)
                {
                    item.IsSelected = true;
                }
                UpdateSelectionStats();
            });

            DeselectAllCommand = new RelayCommand(_ =>
            {
                foreach (var item in DisplayedItems)
                {
                    item.IsSelected = false;
                }
                UpdateSelectionStats();
            });

            SelectFormatTabCommand = new RelayCommand(tab =>
            {
                if (tab != null) ActiveFormatTab = tab.ToString();
            });

            // The folder dialog opens on the current folder only when that folder exists.
            // Cancelling leaves OutputDirectory unchanged.
            BrowseFolderCommand = new RelayCommand(_ =>
            {
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dialog.Description = "Select Export Destination Folder";
                    if (!string.IsNullOrEmpty(OutputDirectory) && Directory.Exists(OutputDirectory))
                    {
                        dialog.SelectedPath = OutputDirectory;
                    }
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        OutputDirectory = dialog.SelectedPath;
                    }
                }
            });

            // The dialog edits its own view model, and NamingRule takes the dialog's Config only
            // on OK. That assignment is what triggers recomputing every custom file name.
            OpenNamingRuleBuilderCommand = new RelayCommand(_ =>
            {
                var viewModel = new NamingRuleDialogViewModel(NamingRule, AvailableParameters);
                var dialog = new NamingRuleDialog(viewModel);
                if (dialog.ShowDialog() == true)
                {
                    NamingRule = viewModel.Config;
                    ShowToast("Naming rule applied successfully.");
                }
            });

            // Collects the IDs of all checked items, including those hidden by the current filter,
            // with sheets before views.
            SaveViewSheetSetCommand = new RelayCommand(_ =>
            {
                var selectedIds = AllSheets.Where(s => s.IsSelected).Select(s => s.Id)
                                   .Concat(AllViews.Where(v => v.IsSelected).Select(v => v.Id))
                                   .ToList();

                if (selectedIds.Count == 0)
                {
                    ShowToast("Please select at least one sheet or view to save a Set.");
                    return;
                }

                // The dialog receives the existing set names. Nothing is sent to the model unless
                // the user confirms with a non-empty name.
                var vm = new SaveSetDialogViewModel(ViewSheetSetNames);
                var dialog = new SaveSetDialog(vm);
                if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(vm.SetName))
                {
                    // The three handler fields and the callback below are written before Raise so
                    // that they are in place when the handler runs the save.
                    _eventHandler.PendingAction = ExportActionKind.SaveViewSheetSet;
                    _eventHandler.SetNameToSave = vm.SetName;
                    _eventHandler.SetElementIdsToSave = selectedIds;
                    // On success the set is added to the name list if it is new, and its ID list
                    // is recorded locally. This lets the new set be reselected without reloading
                    // model data.
                    _eventHandler.OnSetSaved = (success) =>
                    {
                        if (success)
                        {
                            if (!ViewSheetSetNames.Contains(vm.SetName))
                            {
                                ViewSheetSetNames.Add(vm.SetName);
                            }
                            _viewSheetSetMap[vm.SetName] = selectedIds;
                            // Selecting the set runs ApplySetSelection, which shows its own
                            // "Selected N items" toast. The saved message on the next line then
                            // replaces it, because there is only one notification slot.
                            SelectedViewSheetSet = vm.SetName;
                            ShowToast($"View/Sheet Set '{vm.SetName}' saved successfully.");
                        }
                        else
                        {
                            ShowToast($"Failed to save Set '{vm.SetName}'.");
                        }
                    };
                    _externalEvent.Raise();
                }
            });

            // Publishing is allowed only when no export is running and at least one sheet or view
            // is checked. ExecutePublish repeats its own checks for formats and folder.
            StartPublishCommand = new RelayCommand(
                _ => ExecutePublish(),
                _ => !IsExporting && TotalSelectedCount > 0
            );

            // Cancel only raises the flag; stopping is left to the handler, which polls
            // IsCancelledCheck.
            CancelPublishCommand = new RelayCommand(
                _ => _isCancelled = true,
                _ => IsExporting
            );

            RefreshDataCommand = new RelayCommand(_ => RequestDataReload());

            SaveCurrentProfileCommand = new RelayCommand(
                _ =>
                {
                    // Copies the current wizard state into the selected profile object before
                    // asking for a file. The in-memory profile therefore keeps the update even if
                    // the save dialog is cancelled.
                    if (SelectedProfile == null) return;
                    SaveCurrentToProfile(SelectedProfile);

                    var dialog = new Microsoft.Win32.SaveFileDialog
                    {
                        Title = "Save Profile Settings File",
                        Filter = "RalroLix Profile (*.json)|*.json|All Files (*.*)|*.*",
                        FileName = $"{SelectedProfile.ProfileName}.json",
                        DefaultExt = ".json"
                    };

                    if (dialog.ShowDialog() == true)
                    {
                        try
                        {
                            // Writes the single profile to the chosen JSON file. The full profile
                            // list goes to ProfileStorage only after this write succeeds, and any
                            // failure in either step shows a message box.
                            var json = Newtonsoft.Json.JsonConvert.SerializeObject(SelectedProfile, Newtonsoft.Json.Formatting.Indented);
                            System.IO.File.WriteAllText(dialog.FileName, json);
                            ProfileStorage.SaveProfiles(Profiles.ToList());
                            ShowToast($"Profile saved to: {System.IO.Path.GetFileName(dialog.FileName)}");
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Failed to save profile file: {ex.Message}", "RalroLix", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                },
                _ => SelectedProfile != null
            );

            // The suggested name is "Profile N+1", so with 3 profiles it is "Profile 4". The
            // existing names are passed to the dialog, and the dialog is owned by whichever
            // application window is currently active.
            NewProfileCommand = new RelayCommand(_ =>
            {
                var dialog = new Views.Dialogs.ProfileNameDialog(
                    "➕ Create New Settings Profile",
                    "Enter a name for the new settings profile:",
                    "Create Profile",
                    $"Profile {Profiles.Count + 1}",
                    Profiles.Select(p => p.ProfileName))
                {
                    Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                };

                if (dialog.ShowDialog() == true)
                {
                    // The new profile snapshots the current settings first. Selecting it then runs
                    // LoadProfile, which reinstalls the same values, and finally the list is
                    // persisted.
                    var newProfile = new PublishProfile { ProfileName = dialog.ProfileName };
                    SaveCurrentToProfile(newProfile);
                    Profiles.Add(newProfile);
                    SelectedProfile = newProfile;
                    ProfileStorage.SaveProfiles(Profiles.ToList());
                    ShowToast($"Created new profile '{newProfile.ProfileName}'.");
                }
            });

            // Renames the selected profile in place and persists the whole list.
            RenameProfileCommand = new RelayCommand(_ =>
            {
                if (SelectedProfile == null) return;

                var dialog = new Views.Dialogs.ProfileNameDialog(
                    "✏️ Rename Settings Profile",
                    "Enter a new name for this settings profile:",
                    "Rename",
                    SelectedProfile.ProfileName,
                    Profiles.Select(p => p.ProfileName))
                {
                    Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                };

                if (dialog.ShowDialog() == true)
                {
                    var p = SelectedProfile;
                    p.ProfileName = dialog.ProfileName;
                    int idx = Profiles.IndexOf(p);
                    if (idx >= 0)
                    {
                        // Removing and reinserting the same object at the same index makes
                        // Profiles raise collection changes, so lists bound to it show the new
                        // name. Reassigning SelectedProfile keeps it selected afterwards.
                        Profiles.RemoveAt(idx);
                        Profiles.Insert(idx, p);
                        SelectedProfile = p;
                    }
                    ProfileStorage.SaveProfiles(Profiles.ToList());
                    ShowToast($"Profile renamed to '{dialog.ProfileName}'.");
                }
            }, _ => SelectedProfile != null);

            // Imports one profile from a JSON file and adds it as a new entry rather than
            // replacing an existing one. Read or parse errors appear in a message box, and a file
            // that deserializes to null adds nothing.
            ImportProfileCommand = new RelayCommand(_ =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Import Profile Settings File",
                    Filter = "RalroLix Profile (*.json)|*.json|All Files (*.*)|*.*",
                    DefaultExt = ".json"
                };

                if (dialog.ShowDialog() == true)
                {
                    try
                    {
                        var json = System.IO.File.ReadAllText(dialog.FileName);
                        // Replace makes Newtonsoft.Json build fresh collections from the JSON
                        // instead of adding to collections the constructors already created, so
                        // default entries are not duplicated.
                        var settings = new Newtonsoft.Json.JsonSerializerSettings
                        {
                            ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace
                        };
                        var profile = Newtonsoft.Json.JsonConvert.DeserializeObject<PublishProfile>(json, settings);

                        if (profile != null)
                        {
                            // A profile with a blank name takes the file name without its
                            // extension instead.
                            string baseName = string.IsNullOrWhiteSpace(profile.ProfileName)
                                ? System.IO.Path.GetFileNameWithoutExtension(dialog.FileName)
                                : profile.ProfileName;

                            string finalName = baseName;
                            int counter = 1;
                            // Name matching ignores case. Example: with "Site" and "site (1)"
                            // already present, importing "Site" tries "Site (1)" and ends at "Site
                            // (2)".
                            while (Profiles.Any(p => string.Equals(p.ProfileName, finalName, StringComparison.OrdinalIgnoreCase)))
                            {
                                finalName = $"{baseName} ({counter++})";
                            }
                            profile.ProfileName = finalName;

                            Profiles.Add(profile);
                            SelectedProfile = profile;
                            ProfileStorage.SaveProfiles(Profiles.ToList());
                            ShowToast($"Imported profile '{profile.ProfileName}'.");
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Failed to import profile: {ex.Message}", "RalroLix", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            });

            // The last remaining profile cannot be deleted. After a delete, selection moves to
            // "PDF Only" if it exists and otherwise to the first profile, which loads that
            // profile's settings.
            DeleteProfileCommand = new RelayCommand(_ =>
            {
                if (SelectedProfile != null && Profiles.Count > 1)
                {
                    var toDelete = SelectedProfile;
                    Profiles.Remove(toDelete);
                    SelectedProfile = Profiles.FirstOrDefault(p => p.ProfileName == "PDF Only") ?? Profiles.FirstOrDefault();
                    ProfileStorage.SaveProfiles(Profiles.ToList());
                    ShowToast($"Profile '{toDelete.ProfileName}' removed.");
                }
            });

            DismissNotificationCommand = new RelayCommand(_ => IsNotificationVisible = false);

            // The two IFC browse commands only store the chosen file path through the wrapper
            // properties; they do not read or check the file.
            BrowseIfcUserDefinedPsetsCommand = new RelayCommand(_ =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*",
                    Title = "Select User Defined Property Sets File"
                };
                if (dialog.ShowDialog() == true)
                {
                    IfcUserDefinedPsetsPath = dialog.FileName;
                }
            });

            BrowseIfcParameterMappingCommand = new RelayCommand(_ =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*",
                    Title = "Select Parameter Mapping Table File"
                };
                if (dialog.ShowDialog() == true)
                {
                    IfcParameterMappingTablePath = dialog.FileName;
                }
            });

            // The parameter name comes from the command parameter when one is given, and otherwise
            // from the list selection. Empty names and parameters that are already mapped are
            // skipped.
            AddXmlParameterCommand = new RelayCommand(p =>
            {
                string paramToAdd = p?.ToString() ?? SelectedXmlAvailableParameter;
                if (!string.IsNullOrEmpty(paramToAdd) && !XmlParameterMappings.Any(m => m.Parameter == paramToAdd))
                {
                    // The XML element name is the parameter with spaces turned into underscores,
                    // so "Sheet Number" maps to element "Sheet_Number" with sample value "A-101".
                    var mapping = new XmlParameterMapping(paramToAdd, paramToAdd.Replace(" ", "_"), GetSampleParamValue(paramToAdd));
                    XmlParameterMappings.Add(mapping);
                    SyncXmlMappingsToSettings();
                }
            });

            RemoveXmlParameterCommand = new RelayCommand(p =>
            {
                var mapping = p as XmlParameterMapping ?? SelectedXmlParameterMapping;
                if (mapping != null)
                {
                    XmlParameterMappings.Remove(mapping);
                    SyncXmlMappingsToSettings();
                }
            });

            // Custom entries are labelled "[Custom] " plus the typed name, so they never match an
            // available parameter in the duplicate check. The element name is trimmed and
            // underscored, and both input boxes are cleared afterwards.
            AddCustomXmlElementCommand = new RelayCommand(_ =>
            {
                if (!string.IsNullOrWhiteSpace(NewCustomXmlElement))
                {
                    // Example: typing "  Job Code " with value "X1" gives the label "[Custom]
                    // Job Code ", the element "Job_Code" and the value "X1".
                    var mapping = new XmlParameterMapping($"[Custom] {NewCustomXmlElement}", NewCustomXmlElement.Trim().Replace(" ", "_"), NewCustomXmlValue ?? "");
                    XmlParameterMappings.Add(mapping);
                    NewCustomXmlElement = "";
                    NewCustomXmlValue = "";
                    SyncXmlMappingsToSettings();
                }
            });

            // The four move commands reorder by RemoveAt followed by Insert or Add, then sync the
            // new order into FormatSettings. Each does nothing when the item is already at the
            // edge it is moving towards.
            MoveXmlMappingUpCommand = new RelayCommand(_ =>
            {
                if (SelectedXmlParameterMapping != null)
                {
                    int idx = XmlParameterMappings.IndexOf(SelectedXmlParameterMapping);
                    if (idx > 0)
                    {
                        var item = SelectedXmlParameterMapping;
                        XmlParameterMappings.RemoveAt(idx);
                        XmlParameterMappings.Insert(idx - 1, item);
                        // Reassigning the selection restores it in case the bound list cleared the
                        // selection when the item was removed.
                        SelectedXmlParameterMapping = item;
                        SyncXmlMappingsToSettings();
                    }
                }
            });

            MoveXmlMappingDownCommand = new RelayCommand(_ =>
            {
                if (SelectedXmlParameterMapping != null)
                {
                    int idx = XmlParameterMappings.IndexOf(SelectedXmlParameterMapping);
                    // The idx >= 0 check also covers a selected mapping that is no longer in the
                    // list, because IndexOf returns -1 for it.
                    if (idx >= 0 && idx < XmlParameterMappings.Count - 1)
                    {
                        var item = SelectedXmlParameterMapping;
                        XmlParameterMappings.RemoveAt(idx);
                        XmlParameterMappings.Insert(idx + 1, item);
                        SelectedXmlParameterMapping = item;
                        SyncXmlMappingsToSettings();
                    }
                }
            });

            // Moves the selected mapping to index 0.
            MoveXmlMappingTopCommand = new RelayCommand(_ =>
            {
                if (SelectedXmlParameterMapping != null)
                {
                    int idx = XmlParameterMappings.IndexOf(SelectedXmlParameterMapping);
                    if (idx > 0)
                    {
                        var item = SelectedXmlParameterMapping;
                        XmlParameterMappings.RemoveAt(idx);
                        XmlParameterMappings.Insert(0, item);
                        SelectedXmlParameterMapping = item;
                        SyncXmlMappingsToSettings();
                    }
                }
            });

            MoveXmlMappingBottomCommand = new RelayCommand(_ =>
            {
                if (SelectedXmlParameterMapping != null)
                {
                    int idx = XmlParameterMappings.IndexOf(SelectedXmlParameterMapping);
                    // Moves the selected mapping to the end by removing it and appending it.
                    if (idx >= 0 && idx < XmlParameterMappings.Count - 1)
                    {
                        var item = SelectedXmlParameterMapping;
                        XmlParameterMappings.RemoveAt(idx);
                        XmlParameterMappings.Add(item);
                        SelectedXmlParameterMapping = item;
                        SyncXmlMappingsToSettings();
                    }
                }
            });

            // Clears every mapping, including custom elements, and empties the list in
            // FormatSettings as well.
            ResetXmlMappingsCommand = new RelayCommand(_ =>
            {
                XmlParameterMappings.Clear();
                SyncXmlMappingsToSettings();
            });

            // Load profiles
            foreach (var p in ProfileStorage.LoadProfiles())
            {
                // Profiles come from ProfileStorage in stored order, and none are created here if
                // storage returns none.
                Profiles.Add(p);
            }
            // Prefers the profile named "PDF Only" and otherwise takes the first one. With no
            // profiles nothing is selected, and the field defaults (PDF only) stay in effect.
            SelectedProfile = Profiles.FirstOrDefault(p => p.ProfileName == "PDF Only") ?? Profiles.FirstOrDefault();

            // Load initial items
            RequestDataReload();
        }

        /// <summary>
        /// Seeds the built-in XML parameter names. Model parameters are appended to this list later
        /// in RequestDataReload.
        /// </summary>
        private void InitDefaultXmlParameters()
        {
            AllXmlAvailableParameters = new List<string>
            {
                "Approved By",
                "Checked By",
                "Current Revision",
                "Current Revision Date",
                "Current Revision Description",
                "Current Revision Issued By",
                "Current Revision Issued To",
                "Dependency",
                "Designed By",
                "Drawn By",
                "Referencing Sheet",
                "Scale",
                "Sheet Issue Date",
                "Sheet Name",
                "Sheet Number",
                "View Template",
                "Author",
                "Building Name",
                "Client Name",
                "IfcBuilding GUID",
                "IfcProject GUID",
                "IfcSite GUID",
                "Organization Description",
                "Organization Name",
                "Project Address",
                "Project Issue Date",
                "Project Name",
                "Project Number",
                "Project Status",
                "Day (current)",
                "Hour (current)",
                "Minute (current)",
                "Month (current)",
                "Second (current)",
                "Sheet Size",
                "Windows UserName",
                "Year (current)"
            };
            UpdateXmlFilteredParameters();
        }

        /// <summary>
        /// Rebuilds XmlFilteredParameters from scratch. A blank search shows every parameter;
        /// otherwise the match is a case-insensitive substring on the trimmed text.
        /// </summary>
        private void UpdateXmlFilteredParameters()
        {
            XmlFilteredParameters.Clear();
            var source = AllXmlAvailableParameters;
            if (!string.IsNullOrWhiteSpace(XmlParameterSearchText))
            {
                // Example: the search " rev " becomes "rev" and matches all five "Current
                // Revision…" entries.
                string query = XmlParameterSearchText.Trim().ToLowerInvariant();
                source = source.Where(p => p.ToLowerInvariant().Contains(query)).ToList();
            }
            foreach (var param in source)
            {
                XmlFilteredParameters.Add(param);
            }
        }

        /// <summary>
        /// The checks run in this order and are case-sensitive, so the first match wins. "Project
        /// Number" gives "A-101", "Windows UserName" gives "Ground Floor Plan" because it contains
        /// "Name", "Current Revision Date" gives today's date as yyyy-MM-dd, and "Drawn By" gives
        /// the Windows user name.
        /// </summary>
        private string GetSampleParamValue(string paramName)
        {
            if (paramName.Contains("Number")) return "A-101";
            if (paramName.Contains("Name")) return "Ground Floor Plan";
            if (paramName.Contains("Date")) return DateTime.Now.ToString("yyyy-MM-dd");
            if (paramName.Contains("Year")) return DateTime.Now.Year.ToString();
            if (paramName.Contains("Scale")) return "1:100";
            if (paramName.Contains("Author") || paramName.Contains("By")) return Environment.UserName;
            return "SampleValue";
        }

        /// <summary>
        /// Replaces the settings list on every call, so its order always follows
        /// XmlParameterMappings. Every command that edits the mapping list must call this, or
        /// FormatSettings falls out of step with the list.
        /// </summary>
        private void SyncXmlMappingsToSettings()
        {
            if (FormatSettings != null)
            {
                FormatSettings.XmlParameterMappings = XmlParameterMappings.Select(m => m.Clone()).ToList();
            }
        }

        /// <summary>
        /// Clears first, so settings with no mapping list leave the editor empty rather than
        /// showing the previous profile's mappings.
        /// </summary>
        private void SyncXmlMappingsFromSettings()
        {
            XmlParameterMappings.Clear();
            if (FormatSettings?.XmlParameterMappings != null)
            {
                foreach (var m in FormatSettings.XmlParameterMappings)
                {
                    XmlParameterMappings.Add(m.Clone());
                }
            }
        }

        /// <summary>
        /// Asks the handler to read sheets, views, View/Sheet Sets, project values and parameter
        /// names from the model. The current NamingRule is handed over with the request, and the
        /// results are applied when the callback fires.
        /// </summary>
        public void RequestDataReload()
        {
            if (IsExporting) return;
            _eventHandler.PendingAction = ExportActionKind.LoadData;
            _eventHandler.NamingRule = NamingRule;
            // The callback may come from the handler's context, so every change to the bound
            // collections goes through RunOnUIThread.
            _eventHandler.OnDataLoaded = (data) =>
            {
                RunOnUIThread(() =>
                {
                    // A null result leaves all current lists untouched; otherwise they are fully
                    // replaced below.
                    if (data == null) return;

                    AllSheets.Clear();
                    AllViews.Clear();

                    if (data.Sheets != null)
                    {
                        foreach (var s in data.Sheets)
                        {
                            // Listening to each item's PropertyChanged lets a checkbox toggle
                            // update the selection counts without a command.
                            s.PropertyChanged += OnItemPropertyChanged;
                            AllSheets.Add(s);
                        }
                    }

                    if (data.Views != null)
                    {
                        foreach (var v in data.Views)
                        {
                            v.PropertyChanged += OnItemPropertyChanged;
                            AllViews.Add(v);
                        }
                    }

                    ViewSheetSetNames.Clear();
                    // "None / All" is always the first entry. ApplySetSelection ignores it, so
                    // choosing it keeps the current selection.
                    ViewSheetSetNames.Add("None / All");
                    if (data.ViewSheetSetNames != null)
                    {
                        foreach (var set in data.ViewSheetSetNames)
                        {
                            ViewSheetSetNames.Add(set);
                        }
                    }

                    // Maps set names to element IDs for ApplySetSelection. Only the fallback map
                    // is case-insensitive; a map that comes with the data keeps whatever comparer
                    // it was built with.
                    _viewSheetSetMap = data.ViewSheetSetMap ?? new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
                    ProjectName = data.ProjectName ?? "";
                    ProjectNumber = data.ProjectNumber ?? "";
                    AvailableParameters = data.AvailableParameters ?? new List<string>();

                    // Update available parameters for XML mapping
                    foreach (var p in AvailableParameters)
                    {
                        // Model parameters already in the list are skipped, so names that the
                        // built-in list and the model share appear only once.
                        if (!AllXmlAvailableParameters.Contains(p))
                        {
                            AllXmlAvailableParameters.Add(p);
                        }
                    }
                    UpdateXmlFilteredParameters();

                    // Rebuilds the visible list with the current filter and search, then refreshes
                    // the counts for the newly loaded items.
                    ApplyItemFilter();
                    UpdateSelectionStats();
                });
            };
            // Nothing above runs until the handler calls OnDataLoaded after this Raise.
            _externalEvent.Raise();
        }

        /// <summary>
        /// Runs the action on the WPF dispatcher. The call is synchronous when it comes from
        /// another thread and direct when the caller is already on the dispatcher thread.
        /// </summary>
        private void RunOnUIThread(Action action)
        {
            if (action == null) return;
            // Falls back to the current thread's dispatcher when there is no WPF Application
            // object, for example when the code is hosted without one. An exception from the
            // action goes to the caller, and the action is not run again.
            var disp = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            if (disp != null && !disp.CheckAccess())
            {
                disp.Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Only selection changes matter here; every other item property change is ignored.
        /// </summary>
        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SheetViewItem.IsSelected))
            {
                UpdateSelectionStats();
            }
        }

        /// <summary>
        /// Tells bindings to re-read the computed counts and the summary text, which recalculate
        /// from the collections on each read.
        /// </summary>
        public void UpdateSelectionStats()
        {
            OnPropertyChanged(nameof(TotalSelectedCount));
            OnPropertyChanged(nameof(SelectedSheetsCount));
            OnPropertyChanged(nameof(SelectedViewsCount));
            OnPropertyChanged(nameof(SelectionSummaryText));
        }

        /// <summary>
        /// Rebuilds DisplayedItems from the filter mode and the search text. Sheets come before
        /// views in the combined mode.
        /// </summary>
        public void ApplyItemFilter()
        {
            DisplayedItems.Clear();
            IEnumerable<SheetViewItem> itemsToFilter = null;

            if (SelectionFilterMode == "Sheets")
            {
                itemsToFilter = AllSheets;
            }
            else if (SelectionFilterMode == "Views")
            {
                itemsToFilter = AllViews;
            }
            else
            {
                // Any mode string other than "Sheets" or "Views" lands here.
                itemsToFilter = AllSheets.Concat(AllViews);
            }

            if (!string.IsNullOrWhiteSpace(SearchFilterText))
            {
                // The search matches a trimmed, lower-cased substring in Number, Name or
                // CustomFileName, skipping null fields. For example, " A-10 " becomes "a-10" and
                // matches a sheet numbered "A-101".
                string query = SearchFilterText.Trim().ToLowerInvariant();
                itemsToFilter = itemsToFilter.Where(item =>
                    (item.Number != null && item.Number.ToLowerInvariant().Contains(query)) ||
                    (item.Name != null && item.Name.ToLowerInvariant().Contains(query)) ||
                    (item.CustomFileName != null && item.CustomFileName.ToLowerInvariant().Contains(query)));
            }

            foreach (var item in itemsToFilter)
            {
                DisplayedItems.Add(item);
            }
        }

        /// <summary>
        /// Applies a saved set by replacing the whole selection. Items in the set become checked,
        /// and every other sheet and view is unchecked.
        /// </summary>
        private void ApplySetSelection(string setName)
        {
            if (string.IsNullOrEmpty(setName) || setName == "None / All") return;

            if (_viewSheetSetMap.TryGetValue(setName, out var ids) && ids != null)
            {
                var idSet = new HashSet<int>(ids);
                foreach (var s in AllSheets.Concat(AllViews))
                {
                    // Matching is by Id over all sheets and views, not just the displayed ones.
                    // IDs in the set that no longer match a loaded item are simply not found.
                    s.IsSelected = idSet.Contains(s.Id);
                }
                UpdateSelectionStats();
                // The count in the message is the number of IDs stored in the set, which can be
                // higher than the number of items actually checked.
                ShowToast($"Selected {ids.Count} items from set '{setName}'.");
            }
        }

        /// <summary>
        /// Recomputes every item's CustomFileName from the current NamingRule. Items first inherit
        /// the model's project name and number when their own values are blank.
        /// </summary>
        private void UpdateAllCustomFileNames()
        {
            foreach (var s in AllSheets)
            {
                // Only empty values are filled, so an item that already has its own project values
                // keeps them.
                if (string.IsNullOrEmpty(s.ProjectName)) s.ProjectName = ProjectName;
                if (string.IsNullOrEmpty(s.ProjectNumber)) s.ProjectNumber = ProjectNumber;
                s.CustomFileName = SheetNaming.BuildSheetName(NamingRule, s, null, null);
            }
            foreach (var v in AllViews)
            {
                if (string.IsNullOrEmpty(v.ProjectName)) v.ProjectName = ProjectName;
                if (string.IsNullOrEmpty(v.ProjectNumber)) v.ProjectNumber = ProjectNumber;
                v.CustomFileName = SheetNaming.BuildSheetName(NamingRule, v, null, null);
            }
        }

        /// <summary>
        /// Builds one comma-separated label of the checked formats in a fixed order and writes it
        /// to every loaded item.
        /// </summary>
        private void UpdateFormatsDisplay()
        {
            var formats = new List<string>();
            if (IsPdfSelected) formats.Add("PDF");
            if (IsDwgSelected) formats.Add("DWG");
            if (IsDgnSelected) formats.Add("DGN");
            if (IsDwfSelected) formats.Add("DWF");
            if (IsNwcSelected) formats.Add("NWC");
            if (IsIfcSelected) formats.Add("IFC");
            if (IsImgSelected) formats.Add("IMG");
            if (IsXmlSelected) formats.Add("XML");

            // Example: PDF and IFC checked gives "PDF, IFC"; with nothing checked, every item
            // shows "None".
            string display = formats.Count > 0 ? string.Join(", ", formats) : "None";
            foreach (var s in AllSheets.Concat(AllViews))
            {
                s.FormatsDisplay = display;
            }
        }

        /// <summary>
        /// Combines the checked formats into one ExportFormatType bit set, which is
        /// ExportFormatType.None when nothing is checked.
        /// </summary>
        private ExportFormatType GetSelectedFormatFlags()
        {
            var flags = ExportFormatType.None;
            if (IsPdfSelected) flags |= ExportFormatType.PDF;
            if (IsDwgSelected) flags |= ExportFormatType.DWG;
            if (IsDgnSelected) flags |= ExportFormatType.DGN;
            if (IsDwfSelected) flags |= ExportFormatType.DWF;
            if (IsNwcSelected) flags |= ExportFormatType.NWC;
            if (IsIfcSelected) flags |= ExportFormatType.IFC;
            if (IsImgSelected) flags |= ExportFormatType.IMG;
            if (IsXmlSelected) flags |= ExportFormatType.XML;
            return flags;
        }

        /// <summary>
        /// Validates the request, resets per-item status, and hands everything to the handler
        /// before raising the event. The progress and completion callbacks then drive the UI.
        /// </summary>
        private void ExecutePublish()
        {
            // The user-ordered ItemsToPublish list is used only on step 2 when it is non-empty.
            // Otherwise the checked sheets come first, then the checked views.
            var selectedItems = (ItemsToPublish.Count > 0 && CurrentStepIndex == 2)
                ? ItemsToPublish.ToList()
                : AllSheets.Where(s => s.IsSelected).Concat(AllViews.Where(v => v.IsSelected)).ToList();

            // Checks run in the order items, formats, folder. The first one that fails shows a
            // toast and returns before any export state is changed.
            if (selectedItems.Count == 0)
            {
                ShowToast("Please select at least one Sheet or View to publish.");
                return;
            }

            var formats = GetSelectedFormatFlags();
            if (formats == ExportFormatType.None)
            {
                ShowToast("Please select at least one export format in the Format tab.");
                return;
            }

            if (string.IsNullOrWhiteSpace(OutputDirectory))
            {
                ShowToast("Please select an output folder.");
                return;
            }

            // Reset states
            foreach (var s in selectedItems)
            {
                // Clears the result from any earlier run so that every item starts the export in a
                // waiting state.
                s.ProgressStatus = "Waiting...";
                s.ErrorMessage = null;
                s.IsExporting = false;
                s.IsSuccess = false;
                s.IsFailed = false;
            }

            // Setting IsExporting disables navigation and starting another publish. The cancel
            // flag is cleared so that an earlier cancel cannot stop this run.
            IsExporting = true;
            _isCancelled = false;
            ExportProgressPercent = 0;
            ProgressStatusText = "Initializing export...";

            _eventHandler.PendingAction = ExportActionKind.Publish;
            _eventHandler.ItemsToExport = selectedItems;
            _eventHandler.SelectedFormats = formats;
            _eventHandler.FormatSettings = FormatSettings;
            _eventHandler.OutputDirectory = OutputDirectory;
            // The handler reads _isCancelled through this lambda, so it always sees the latest
            // value the cancel command wrote.
            _eventHandler.IsCancelledCheck = () => _isCancelled;
            _eventHandler.ProgressCallback = (args) =>
            {
                RunOnUIThread(() =>
                {
                    if (args.TotalCount > 0)
                    {
                        // Example: CurrentIndex 3 of TotalCount 12 gives 25%. A TotalCount of 0
                        // leaves the percentage unchanged and only updates the status text.
                        ExportProgressPercent = ((double)args.CurrentIndex / args.TotalCount) * 100.0;
                    }
                    ProgressStatusText = args.StatusMessage;
                });
            };
            // Completion is the only place that sets IsExporting back to false, and it sets the
            // bar to 100% unless the run was cancelled.
            _eventHandler.OnExportCompleted = () =>
            {
                RunOnUIThread(() =>
                {
                    IsExporting = false;
                    int failedCount = selectedItems.Count(i => i.IsFailed);
                    if (_isCancelled)
                    {
                        ProgressStatusText = "Export cancelled.";
                        ShowToast("Export was cancelled.");
                    }
                    else if (failedCount > 0)
                    {
                        ExportProgressPercent = 100;
                        ProgressStatusText = "Export process completed with errors.";
                        ShowToast($"Export finished with {failedCount} failed item(s).");
                    }
                    else
                    {
                        ExportProgressPercent = 100;
                        ProgressStatusText = "Export process completed.";
                        ShowToast("Export finished successfully!");
                    }
                });
            };

            _externalEvent.Raise();
        }

        private void LoadProfile(PublishProfile profile)
        {
            if (profile == null) return;

            // Each flag goes through its property setter, so FormatsDisplay and the active tab
            // update as well. The tab ends on the last checked format in this order; for example,
            // a profile with PDF and IFC leaves the IFC tab open.
            IsPdfSelected = profile.SelectedFormats.HasFlag(ExportFormatType.PDF);
            IsDwgSelected = profile.SelectedFormats.HasFlag(ExportFormatType.DWG);
            IsDgnSelected = profile.SelectedFormats.HasFlag(ExportFormatType.DGN);
            IsDwfSelected = profile.SelectedFormats.HasFlag(ExportFormatType.DWF);
            IsNwcSelected = profile.SelectedFormats.HasFlag(ExportFormatType.NWC);
            IsIfcSelected = profile.SelectedFormats.HasFlag(ExportFormatType.IFC);
            IsImgSelected = profile.SelectedFormats.HasFlag(ExportFormatType.IMG);
            IsXmlSelected = profile.SelectedFormats.HasFlag(ExportFormatType.XML);

            // Installing through the setters triggers NotifyFormatSettingsProperties and the
            // custom file name rebuild. A missing settings object or naming rule in the profile
            // keeps the current one.
            if (profile.FormatSettings != null)
                FormatSettings = profile.FormatSettings.Clone();
            if (profile.NamingRule != null)
                NamingRule = profile.NamingRule.Clone();
            // An empty folder in the profile keeps the folder already shown.
            if (!string.IsNullOrEmpty(profile.OutputDirectory))
                OutputDirectory = profile.OutputDirectory;
        }

        /// <summary>
        /// Overwrites the profile's formats, settings, naming rule and folder with the current
        /// wizard state. The profile name is not touched.
        /// </summary>
        private void SaveCurrentToProfile(PublishProfile profile)
        {
            if (profile == null) return;
            profile.SelectedFormats = GetSelectedFormatFlags();
            profile.FormatSettings = FormatSettings.Clone();
            profile.NamingRule = NamingRule.Clone();
            profile.OutputDirectory = OutputDirectory;
        }

        /// <summary>
        /// There is a single notification slot, so each call replaces the message of any earlier
        /// toast that is still visible.
        /// </summary>
        public void ShowToast(string message)
        {
            NotificationMessage = message;
            IsNotificationVisible = true;
        }
    }
}
