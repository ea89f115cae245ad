/*
 * Backs the settings screen for managing component libraries and the thumbnail cache. Library
 * edits go to the repository first and then to the bound Libraries collection. Adding a library,
 * rescanning and factory reset are handed to the host through the On callbacks, and each of these
 * does nothing when its callback is unset. Libraries stays empty until RefreshLibraries loads it.
 * The cache command clears both the thumbnail service and PNG files on disk.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Models;

namespace RalroLix.FamilyManager.ViewModels
{
    public class SettingsViewModel : ViewModelBase
    {
        private readonly FamilyRepository _repository;
        private readonly IThumbnailService _thumbnailService;
        private LibraryItem _selectedLibrary;
        
        /// <summary>
        /// Filled only by RefreshLibraries; the remove command keeps it in step with the
        /// repository.
        /// </summary>
        public ObservableCollection<LibraryItem> Libraries { get; } = new ObservableCollection<LibraryItem>();
        
        public LibraryItem SelectedLibrary
        {
            get => _selectedLibrary;
            set => SetField(ref _selectedLibrary, value);
        }

        private string _databaseLocation;
        public string DatabaseLocation
        {
            get => _databaseLocation;
            set => SetField(ref _databaseLocation, value);
        }

        private string _thumbnailCacheLocation;
        public string ThumbnailCacheLocation
        {
            get => _thumbnailCacheLocation;
            set => SetField(ref _thumbnailCacheLocation, value);
        }

        private string _statusMessage;
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetField(ref _statusMessage, value);
        }

        public ICommand AddLibraryCommand { get; }
        public ICommand RemoveLibraryCommand { get; }
        public ICommand ToggleLibraryCommand { get; }
        public ICommand ClearCacheCommand { get; }
        public ICommand RescanLibraryCommand { get; }
        public ICommand ResetFactoryDefaultsCommand { get; }

        /// <summary>
        /// The commands that need a dialog or a scan hand off through these hooks, and a null hook
        /// makes the command do nothing.
        /// </summary>
        public Action OnAddLibraryRequested { get; set; }
        public Action<LibraryItem> OnRescanRequested { get; set; }
        public Action<LibraryItem> OnLibraryRemoved { get; set; }
        public Action<LibraryItem> OnLibraryToggled { get; set; }
        public Action OnFactoryResetRequested { get; set; }

        public SettingsViewModel(FamilyRepository repository, IThumbnailService thumbnailService)
        {
            _repository = repository;
            _thumbnailService = thumbnailService;

            DatabaseLocation = SqliteDatabase.GetDatabasePath();
            // The cache command deletes PNG files only directly in this folder, not in its
            // subfolders, because GetFiles searches the top level only.
            ThumbnailCacheLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalroLix", "FamilyManager", "Thumbnails");

            AddLibraryCommand = new RelayCommand(param =>
            {
                OnAddLibraryRequested?.Invoke();
            });

            RemoveLibraryCommand = new RelayCommand(param =>
            {
                // The repository row is deleted before the bound list changes, and the selection
                // is cleared if it held this item. By the time OnLibraryRemoved runs, the library
                // is already gone from both.
                if (param is LibraryItem library)
                {
                    // Delete from db
                    _repository.DeleteLibraryItemById(library.Id);
                    Libraries.Remove(library);
                    if (SelectedLibrary == library)
                        SelectedLibrary = null;

                    OnLibraryRemoved?.Invoke(library);
                    StatusMessage = $"Library '{library.Name}' removed.";
                }
            });

            ToggleLibraryCommand = new RelayCommand(param =>
            {
                if (param is LibraryItem library)
                {
                    // The flag is flipped in memory and then persisted, so OnLibraryToggled
                    // receives the item with its new state.
                    library.IsEnabled = !library.IsEnabled;
                    _repository.UpdateLibraryItem(library);
                    OnLibraryToggled?.Invoke(library);
                }
            });

            RescanLibraryCommand = new RelayCommand(param =>
            {
                if (param is LibraryItem library)
                {
                    OnRescanRequested?.Invoke(library);
                }
            });

            ClearCacheCommand = new RelayCommand(_ =>
            {
                _thumbnailService.ClearCache();
                // clear disk cache
                try
                {
                    if (Directory.Exists(ThumbnailCacheLocation))
                    {
                        var files = Directory.GetFiles(ThumbnailCacheLocation, "*.png");
                        foreach (var file in files)
                        {
                            // A failed delete is ignored so the remaining files are still tried.
                            // Only an error from the existence check or the listing reaches the
                            // outer catch and changes the status message.
                            try { File.Delete(file); } catch { }
                        }
                    }
                    StatusMessage = "Thumbnail cache cleared successfully.";
                }
                catch (Exception ex)
                {
                    StatusMessage = "Error clearing cache: " + ex.Message;
                }
            });

            ResetFactoryDefaultsCommand = new RelayCommand(_ =>
            {
                OnFactoryResetRequested?.Invoke();
            });
        }

        public void RefreshLibraries()
        {
            // Replaces the whole list in the order the repository returns it. SelectedLibrary is
            // left pointing at whatever object it held before.
            Libraries.Clear();
            var items = _repository.GetLibraryItems();
            foreach (var item in items)
            {
                Libraries.Add(item);
            }
        }
    }
}
