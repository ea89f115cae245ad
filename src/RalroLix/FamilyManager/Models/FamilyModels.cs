/*
 * The catalogue's records: a family file found in a library folder (FamilyItem) with its types and
 * class parameters, a library folder (LibraryItem) and a node of the library folder tree.
 * FamilyRepository reads and writes them; the scanner fills them from the .rfa files.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace RalroLix.FamilyManager.Models
{
    /// <summary>One family file of a library, as stored in the catalogue. The favourite flag,
    /// toggled on a shown card, tells its change.</summary>
    public class FamilyItem : INotifyPropertyChanged
    {
        private bool _isFavorite;
        public event PropertyChangedEventHandler PropertyChanged;

        public string FamilyId { get; set; }
        public string LibraryId { get; set; }
        public string LibraryName { get; set; }
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string FamilyName { get; set; }
        public string Category { get; set; }
        public string RevitVersion { get; set; }
        public int TypeCount { get; set; }
        public int ParameterCount { get; set; }
        public int NestedFamilyCount { get; set; }
        public long FileSize { get; set; }
        public DateTime LastModified { get; set; }
        public string FileHash { get; set; }
        public string ThumbnailPath { get; set; }
        public string Status { get; set; }
        public string Tags { get; set; }
        public int HealthScore { get; set; }
        public bool IsFavorite
        {
            get => _isFavorite;
            set
            {
                if (_isFavorite == value) return;
                _isFavorite = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFavorite)));
            }
        }
        public string HostType { get; set; }
        public int UsageCount { get; set; }
        public DateTime? LastUsedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public bool IsLoadedInProject { get; set; }
        public List<FamilyTypeItem> Types { get; set; }
        public List<FamilyParameterItem> Parameters { get; set; }
    }

    /// <summary>A family type with its parameter values (stored as JSON).</summary>
    public class FamilyTypeItem
    {
        public string Id { get; set; }
        public string FamilyId { get; set; }
        public string TypeName { get; set; }
        public string ParametersJson { get; set; }
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>A parameter of a family.</summary>
    public class FamilyParameterItem
    {
        public string Id { get; set; }
        public string FamilyId { get; set; }
        public string ParameterName { get; set; }
        public string ParameterType { get; set; }
        public string Value { get; set; }
        public bool IsInstance { get; set; }
        public bool IsShared { get; set; }
    }

    /// <summary>A library folder that the scanner indexes.</summary>
    public class LibraryItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Type { get; set; }
        public bool IsEnabled { get; set; } = true;
        public int FamilyCount { get; set; }
        public DateTime? LastScanned { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>A folder of the library tree with its family counts.</summary>
    public class FolderNode
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public string RelativePath { get; set; }
        public bool IsExpanded { get; set; }
        public FolderNode Parent { get; set; }
        public ObservableCollection<FolderNode> Children { get; } = new ObservableCollection<FolderNode>();
        public int DirectFamilyCount { get; set; }
        public int TotalFamilyCount { get; set; }
    }

    public enum DuplicateMatchTier { Exact, Probable, Possible }

    public enum HealthSeverity { Info, Warning, Error, Critical }
}
