/*
 * One schedule in the Schedule Sync list: its id, name and category, the size of its body table,
 * the workbook it was last written to and its sync state. Property changes are raised so the list,
 * the selection count and the preview follow edits made by the exporter or by the user.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalroLix.Publish.ScheduleSync.Models
{
    public class ScheduleItemModel : INotifyPropertyChanged
    {
        private long _scheduleId;
        private string _name;
        private string _category;
        private int _rowCount;
        private int _columnCount;
        private string _linkedFilePath = "";
        private string _syncStatus = "";
        private bool _isSelected;
        private DateTime? _lastSyncTime;

        public long ScheduleId { get => _scheduleId; set { _scheduleId = value; OnPropertyChanged(); } }
        public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
        public string Category { get => _category; set { _category = value; OnPropertyChanged(); } }
        public int RowCount { get => _rowCount; set { _rowCount = value; OnPropertyChanged(); } }
        public int ColumnCount { get => _columnCount; set { _columnCount = value; OnPropertyChanged(); } }
        public string LinkedFilePath { get => _linkedFilePath; set { _linkedFilePath = value; OnPropertyChanged(); } }
        public string SyncStatus { get => _syncStatus; set { _syncStatus = value; OnPropertyChanged(); } }
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }
        public DateTime? LastSyncTime { get => _lastSyncTime; set { _lastSyncTime = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
