/*
 * The Family Manager window's view model. It creates the database tables, the page view models and
 * the services behind them, wires the pages' callbacks (selection to the details pane, collections
 * and libraries to the browser's scope, compare requests to the compare dialog, dialogs to the
 * window) and navigates between pages. Library scans run the LibraryScanner on a worker thread.
 * The Revit work (load, place, open, batch load, purge, export, select, the project scans of the
 * audit and the sync centre, and the syncs) goes to FamilyService, ProjectCollector and SyncService
 * through runInRevit, which the command backs with an ExternalEvent so that it runs in Revit's API context.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using App.FamilyAnalysis;
using App.Health.Rules;
using Autodesk.Revit.UI;
using Comparison;
using RalroLix.FamilyManager.Duplicates.ViewModels;
using RalroLix.FamilyManager.Health.ViewModels;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.ProjectAudit.Models;
using RalroLix.FamilyManager.Services;
using RalroLix.FamilyManager.Sync.Models;
using RalroLix.FamilyManager.Sync.ViewModels;

namespace RalroLix.FamilyManager.ViewModels
{
    public class FamilyManagerViewModel : ViewModelBase
    {
        private readonly SqliteDatabase _database;
        private readonly FamilyRepository _repository;
        private readonly IThumbnailService _thumbnails;
        private readonly LibraryScanner _scanner;
        private readonly FamilyService _familyService = new FamilyService();
        private readonly SyncService _syncService;
        private readonly Action<Action<UIApplication>> _runInRevit;
        private FamilyItem _compareCandidate;

        private string _currentPage = "Dashboard";
        private bool _isScanning;
        private string _statusMessage;

        public FamilyBrowserViewModel BrowserVM { get; }
        public CollectionsViewModel CollectionsVM { get; }
        public FamilyDetailsViewModel DetailsVM { get; }
        public DashboardViewModel DashboardVM { get; }
        public SettingsViewModel SettingsVM { get; }
        public FamilyCompareViewModel CompareVM { get; }
        public DuplicateDetectionViewModel DuplicatesVM { get; }
        public DuplicateDetectionV2ViewModel DuplicatesV2VM { get; }
        public FamilyHealthViewModel HealthVM { get; }
        public ProjectAuditViewModel ProjectAuditVM { get; }
        public SyncCenterViewModel SyncCenterVM { get; }

        /// <summary>The libraries shown in the sidebar.</summary>
        public ObservableCollection<LibraryItem> Libraries { get; } = new ObservableCollection<LibraryItem>();

        /// <summary>Dashboard, Browser, Duplicates, DuplicatesV2, Health, ProjectAudit or Sync.</summary>
        public string CurrentPage
        {
            get => _currentPage;
            set => SetField(ref _currentPage, value);
        }

        public bool IsScanning
        {
            get => _isScanning;
            set => SetField(ref _isScanning, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetField(ref _statusMessage, value);
        }

        public ICommand NavigateCommand { get; }
        public ICommand SelectLibraryCommand { get; }
        public ICommand AddLibraryCommand { get; }
        public ICommand RescanAllCommand { get; }
        public ICommand OpenSettingsCommand { get; }
        public ICommand AddToCollectionCommand { get; }
        public ICommand RemoveFromCollectionCommand { get; }

        // Dialogs, shown by the window.
        public Action OnAddLibraryDialogRequested { get; set; }
        public Action OnAddCollectionDialogRequested { get; set; }
        public Action OnCompareDialogRequested { get; set; }
        public Action OnSettingsDialogRequested { get; set; }
        public Action<SyncReviewViewModel> OnSyncReviewDialogRequested { get; set; }
        public Action<SyncReport> OnSyncReportDialogRequested { get; set; }
        public Action<List<ProjectFamilyAuditResult>> OnPurgeDialogRequested { get; set; }
        public Action<List<ProjectFamilyAuditResult>> OnExportDialogRequested { get; set; }

        /// <param name="runInRevit">Runs an action in Revit's API context.</param>
        public FamilyManagerViewModel(Action<Action<UIApplication>> runInRevit)
        {
            _runInRevit = runInRevit;
            _database = new SqliteDatabase();
            new SchemaInitializer(_database).CreateSchema();
            _repository = new FamilyRepository(_database);
            _thumbnails = new FamilyThumbnailCache();
            _scanner = new LibraryScanner(_repository, _thumbnails);

            // The health store reads its SQL from the hidden strings: where that fails, the pages
            // that need a health check stay empty.
            FamilyHealthChecker health = null;
            try
            {
                health = new HealthAnalysisService(_repository, new FamilyHealthRepository(_database));
                DetailsVM = new FamilyDetailsViewModel(_repository, health, _thumbnails);
                HealthVM = new FamilyHealthViewModel(health, _repository);
            }
            catch (Exception ex)
            {
                StatusMessage = "Family health check unavailable: " + ex.Message;
            }

            BrowserVM = new FamilyBrowserViewModel(_repository);
            CollectionsVM = new CollectionsViewModel(_repository);
            DashboardVM = new DashboardViewModel(_repository, Navigate);
            SettingsVM = new SettingsViewModel(_repository, _thumbnails);
            CompareVM = new FamilyCompareViewModel(_repository, new FamilyComparisonService(_repository, health), _thumbnails);
            DuplicatesVM = new DuplicateDetectionViewModel(_repository, new DuplicateFamilyDetector());
            var duplicateService = new DuplicateFamilyService(_repository, new DuplicateRepository(_database));
            DuplicatesV2VM = new DuplicateDetectionV2ViewModel(duplicateService);
            ProjectAuditVM = new ProjectAuditViewModel(new ProjectAuditor(_repository, health, duplicateService, null, new AuditRepository(_database)));
            _syncService = new SyncService(_repository, new SyncHistoryStore(_database), null, new AuditRepository(_database));
            SyncCenterVM = new SyncCenterViewModel(_syncService);

            NavigateCommand = new RelayCommand(p => Navigate(p as string, null));
            SelectLibraryCommand = new RelayCommand(p =>
            {
                CurrentPage = "Browser";
                if (p is LibraryItem lib) BrowserVM.SetScope(lib.Id, lib.Name);
                else BrowserVM.SetScope();
            });
            AddLibraryCommand = new RelayCommand(_ => OnAddLibraryDialogRequested?.Invoke());
            RescanAllCommand = new RelayCommand(_ => RescanAll());
            OpenSettingsCommand = new RelayCommand(_ => OpenSettings());
            AddToCollectionCommand = new RelayCommand(p =>
            {
                if (p is CollectionItem collection && BrowserVM.SelectedFamily != null)
                    AddToCollection(collection, new[] { BrowserVM.SelectedFamily });
            });
            RemoveFromCollectionCommand = new RelayCommand(p =>
            {
                if (p is FamilyItem family && CollectionsVM.SelectedCollection != null)
                    RemoveFromCollection(CollectionsVM.SelectedCollection, family);
            });

            WireCallbacks();
            RefreshAll();
        }

        private void WireCallbacks()
        {
            BrowserVM.OnFamilySelected = f =>
            {
                if (DetailsVM == null) return;
                DetailsVM.Family = f;
                DetailsVM.IsDetailsPaneVisible = f != null;
            };
            BrowserVM.OnLoadRequested = LoadFamily;
            BrowserVM.OnPlaceRequested = PlaceFamily;
            BrowserVM.OnOpenRequested = OpenFamily;
            BrowserVM.OnBatchLoadRequested = LoadFamilies;
            BrowserVM.OnCompareRequested = CompareWithCandidate;

            if (DetailsVM != null)
            {
                DetailsVM.OnLoadRequested = LoadFamily;
                DetailsVM.OnPlaceRequested = PlaceFamily;
                DetailsVM.OnOpenRequested = OpenFamily;
                DetailsVM.OnCompareRequested = CompareWithCandidate;
            }

            CollectionsVM.OnCreateRequested = () => OnAddCollectionDialogRequested?.Invoke();
            CollectionsVM.OnCollectionSelected = c =>
            {
                if (c == null) return;
                CurrentPage = "Browser";
                BrowserVM.SetScope(libraryName: c.Name, collectionId: c.Id);
            };

            DashboardVM.OnFamilySelected = f =>
            {
                Navigate("Browser", null);
                BrowserVM.SelectedFamily = BrowserVM.Families.FirstOrDefault(x => x.FamilyId == f.FamilyId) ?? f;
            };
            DashboardVM.OnLoadFamilyRequested = LoadFamily;
            DashboardVM.OnPlaceFamilyRequested = PlaceFamily;
            DashboardVM.OnRescanRequested = RescanAll;
            DashboardVM.OnAddLibraryRequested = () => OnAddLibraryDialogRequested?.Invoke();

            SettingsVM.OnAddLibraryRequested = () => OnAddLibraryDialogRequested?.Invoke();
            SettingsVM.OnRescanRequested = RunSingleLibraryScan;
            SettingsVM.OnLibraryRemoved = _ => RefreshAll();
            SettingsVM.OnLibraryToggled = _ => RefreshAll();
            SettingsVM.OnFactoryResetRequested = FactoryReset;

            DuplicatesVM.OnCompareRequested = Compare;
            DuplicatesV2VM.OnCompareRequested = Compare;
            DuplicatesV2VM.OnNotificationRequested = message => StatusMessage = message;
            ProjectAuditVM.OnCompareRequested = Compare;
            ProjectAuditVM.OnPurgeDialogRequested = list => OnPurgeDialogRequested?.Invoke(list);
            ProjectAuditVM.OnExportDialogRequested = list => OnExportDialogRequested?.Invoke(list);
            ProjectAuditVM.OnPurgeFamiliesRequested = RequestPurgeFamilies;
            ProjectAuditVM.OnAuditRequested = () => _runInRevit(app =>
            {
                var (identity, families) = ProjectCollector.CollectProject(app.ActiveUIDocument?.Document);
                ProjectAuditVM.ProcessScanResults(identity, families);
            });
            ProjectAuditVM.OnSelectInRevitRequested = SelectInRevit;
            ProjectAuditVM.OnLinkRequested = LinkToLibrary;
            ProjectAuditVM.OnViewHealthRequested = f => DashboardVM.OnFamilySelected(f);
            ProjectAuditVM.OnLocateLibraryRequested = f => DashboardVM.OnFamilySelected(f);
            ProjectAuditVM.OnGoToSyncCenterRequested = () => Navigate("Sync", null);
            ProjectAuditVM.OnSyncRequested = row =>
            {
                Navigate("Sync", null);
                SyncCenterVM.SearchText = row.FamilyName;
                SyncCenterVM.ScanSyncCommand.Execute(null);
            };
            SyncCenterVM.OnCompareRequested = Compare;
            SyncCenterVM.OnScanRequested = () => _runInRevit(app =>
            {
                var (identity, families) = ProjectCollector.CollectProject(app.ActiveUIDocument?.Document);
                SyncCenterVM.ProcessScanResults(identity, families);
            });
            SyncCenterVM.OnReviewRequested = c =>
            {
                // The review dialog is modal: the request is there once the user applied it.
                var review = new SyncReviewViewModel(c);
                OnSyncReviewDialogRequested?.Invoke(review);
                if (review.Request != null) ApplySync(new List<SyncRequest> { review.Request });
            };
            SyncCenterVM.OnBatchSafeSyncRequested = candidates => ApplySync(candidates
                .Select(c => new SyncRequest { Candidate = c, ResolvedTypeMappings = c.Compatibility.TypeMappings })
                .ToList());
            if (HealthVM != null)
            {
                HealthVM.OnInspectFamilyRequested = f => DashboardVM.OnFamilySelected(f);
            }
        }

        /// <summary>Shows a page; "Favorites" is the browser limited to favourites, "Settings" the settings dialog.</summary>
        public void Navigate(string page, string argument)
        {
            switch (page)
            {
                case "Settings":
                    OpenSettings();
                    return;
                case "Favorites":
                    CurrentPage = "Browser";
                    BrowserVM.SetScope(libraryName: "Favorites", isFavorites: true);
                    return;
                case "Browser":
                    CurrentPage = "Browser";
                    BrowserVM.SetScope();
                    return;
                case "Dashboard":
                    DashboardVM.RefreshData();
                    break;
                case "Health":
                    HealthVM?.LoadData();
                    break;
                case "DuplicatesV2":
                    DuplicatesV2VM.ReloadCached();
                    break;
            }
            if (!string.IsNullOrEmpty(page)) CurrentPage = page;
        }

        private void OpenSettings()
        {
            SettingsVM.RefreshLibraries();
            OnSettingsDialogRequested?.Invoke();
        }

        /// <summary>Reloads the sidebar, the browser's filters and the dashboard.</summary>
        public void RefreshAll()
        {
            RefreshSidebar();
            BrowserVM.LoadInitialFilters();
            BrowserVM.ApplyFilter();
            DashboardVM.RefreshData();
        }

        public void RefreshSidebar()
        {
            Libraries.Clear();
            foreach (var lib in _repository.GetLibraryItems()) Libraries.Add(lib);
            CollectionsVM.RefreshCollections();
        }

        // ---- Libraries ----

        public void AddLibrary(LibraryItem library)
        {
            _repository.InsertLibraryItem(library);
            RefreshSidebar();
        }

        /// <summary>Scans one library on a worker thread, then refreshes the pages.</summary>
        public async void RunSingleLibraryScan(LibraryItem library)
        {
            await ScanAsync(new[] { library });
        }

        private async void RescanAll()
        {
            await ScanAsync(_repository.GetLibraryItems().Where(l => l.IsEnabled).ToList());
        }

        private async Task ScanAsync(IList<LibraryItem> libraries)
        {
            if (IsScanning || libraries == null || libraries.Count == 0) return;
            IsScanning = true;
            var progress = new Progress<ScanProgressReport>(r => StatusMessage = $"{r.StatusMessage} {r.ProcessedFiles}/{r.TotalFiles}");
            try
            {
                foreach (var library in libraries)
                {
                    var report = await Task.Run(() => _scanner.ScanLibrary(library, progress));
                    StatusMessage = report.StatusMessage;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Scan failed: " + ex.Message;
            }
            finally
            {
                IsScanning = false;
                RefreshAll();
            }
        }

        private void FactoryReset()
        {
            if (MessageBox.Show("Delete every library, family, collection and setting of the Family Manager?", "RalroLix",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            new SchemaInitializer(_database).ResetDatabase();
            SettingsVM.ClearCacheCommand.Execute(null);
            SettingsVM.RefreshLibraries();
            RefreshAll();
        }

        // ---- Collections ----

        public void AddCollection(CollectionItem collection)
        {
            _repository.SaveCollection(collection);
        }

        public void AddToCollection(CollectionItem collection, IEnumerable<FamilyItem> families)
        {
            foreach (var f in families) _repository.AddCollectionFamilyLink(collection.Id, f.FamilyId);
            CollectionsVM.RefreshCollections();
        }

        public void RemoveFromCollection(CollectionItem collection, FamilyItem family)
        {
            _repository.RemoveCollectionFamilyLink(collection.Id, family.FamilyId);
            CollectionsVM.RefreshCollections();
            BrowserVM.ApplyFilter();
        }

        // ---- Compare ----

        /// <summary>The first family asked for is kept; the second one opens the compare dialog with both.</summary>
        private void CompareWithCandidate(FamilyItem family)
        {
            if (_compareCandidate == null || _compareCandidate.FamilyId == family.FamilyId)
            {
                _compareCandidate = family;
                StatusMessage = $"'{family.FamilyName}' chosen for comparison: choose the second family.";
                return;
            }
            var first = _compareCandidate;
            _compareCandidate = null;
            Compare(first, family);
        }

        private void Compare(FamilyItem a, FamilyItem b)
        {
            CompareVM.SetFamilies(a, b);
            OnCompareDialogRequested?.Invoke();
        }

        // ---- Revit ----

        private void LoadFamily(FamilyItem family)
        {
            _runInRevit(app =>
            {
                bool ok = _familyService.LoadFamilyFromFile(app.ActiveUIDocument?.Document, family.FilePath, out _, out string error);
                Report(ok, family, $"'{family.FamilyName}' loaded.", error);
            });
        }

        private void PlaceFamily(FamilyItem family)
        {
            _runInRevit(app =>
            {
                bool ok = _familyService.PlaceFamilyInstance(app.ActiveUIDocument, family.FilePath, null, out string error);
                Report(ok, family, $"'{family.FamilyName}' placed.", error);
            });
        }

        private void OpenFamily(FamilyItem family)
        {
            _runInRevit(app =>
            {
                bool ok = _familyService.OpenDocument(app, family.FilePath, out string error);
                StatusMessage = ok ? $"'{family.FamilyName}' opened." : error;
            });
        }

        private void LoadFamilies(List<FamilyItem> families)
        {
            _runInRevit(app =>
            {
                bool ok = _familyService.LoadFamilies(app.ActiveUIDocument?.Document, families.Select(f => f.FilePath), out int count, out string error);
                StatusMessage = ok ? $"{count} families loaded." : error;
                if (ok) foreach (var f in families) RecordUse(f);
            });
        }

        public void RequestPurgeFamilies(List<string> familyNames)
        {
            _runInRevit(app =>
            {
                bool ok = _familyService.DeleteFamilies(app.ActiveUIDocument?.Document, familyNames, out int count, out string error);
                StatusMessage = ok ? $"{count} families purged." : error;
            });
        }

        public void RequestExportFamiliesToLibrary(List<string> familyNames, string folder)
        {
            _runInRevit(app =>
            {
                bool ok = _familyService.ExportFamilies(app.ActiveUIDocument?.Document, familyNames, folder, out int count, out string error);
                StatusMessage = ok ? $"{count} families exported to {folder}." : error;
            });
        }

        public void SelectInRevit(string familyName)
        {
            _runInRevit(app =>
            {
                bool ok = _familyService.SelectFamilyInstances(app.ActiveUIDocument, familyName, out int count, out string error);
                StatusMessage = ok ? $"{count} instances of '{familyName}' selected." : error;
            });
        }

        /// <summary>Links the audit row to its proposed library family, else to the family chosen in the browser.</summary>
        public void LinkToLibrary(ProjectFamilyAuditResult row)
        {
            var libraryFamily = row?.MatchedLibraryFamily ?? BrowserVM.SelectedFamily;
            if (row == null || libraryFamily == null)
            {
                StatusMessage = "Choose the library family in the browser first.";
                return;
            }
            ProjectAuditVM.SelectedFamily = row;
            ProjectAuditVM.LinkSelectedFamilyToLibrary(libraryFamily);
            StatusMessage = $"'{row.FamilyName}' linked to '{libraryFamily.FamilyName}'.";
        }

        /// <summary>Replaces each request's project family with its library version; one sync shows its report.</summary>
        public void ApplySync(List<SyncRequest> requests)
        {
            if (requests == null || requests.Count == 0) return;
            _runInRevit(app =>
            {
                var reports = requests.Select(r => _syncService.ApplySync(app.ActiveUIDocument?.Document, r)).ToList();
                SyncCenterVM.ApplyFilters();
                StatusMessage = $"{reports.Count(r => r.Result != SyncResult.Failed)} of {reports.Count} families synced with the library.";
                if (reports.Count == 1) OnSyncReportDialogRequested?.Invoke(reports[0]);
            });
        }

        private void Report(bool ok, FamilyItem family, string success, string error)
        {
            StatusMessage = ok ? success : error;
            if (ok) RecordUse(family);
        }

        /// <summary>A family loaded or placed counts as used: the dashboard's recent and frequent lists read this.</summary>
        private void RecordUse(FamilyItem family)
        {
            family.UsageCount++;
            family.LastUsedAt = DateTime.Now;
            _repository.SaveFamilyItem(family);
        }
    }
}
