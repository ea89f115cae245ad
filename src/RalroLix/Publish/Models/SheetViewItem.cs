/*
 * One sheet or printable view in the publish wizard. The collector fills the model values (id,
 * number, name, revision, detected paper, project details, raw parameter text); the wizard binds
 * to the selection, the file name and the per-export status, which raise PropertyChanged so rows
 * update while an export runs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalroLix.Publish.Models
{
    public class SheetViewItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The element id as a plain int.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Sheet number for sheets; the view type name for views.
        /// </summary>
        public string Number { get; set; }

        public string Name { get; set; }

        public bool IsSheet { get; set; }

        public string CurrentRevision { get; set; }

        public string DetectedPaperSize { get; set; }

        public string DetectedOrientation { get; set; }

        public double WidthMm { get; set; }

        public double HeightMm { get; set; }

        /// <summary>
        /// Paper size and orientation chosen by the user; when set they win over the detected ones.
        /// </summary>
        public string CustomPaperSize { get; set; }

        public string CustomOrientation { get; set; }

        public string ProjectName { get; set; }

        public string ProjectNumber { get; set; }

        /// <summary>
        /// Raw parameter text by parameter name, read once when the catalog is collected.
        /// </summary>
        public Dictionary<string, string> ParameterCache { get; set; } = new Dictionary<string, string>();

        public string TypeName => IsSheet ? "Sheet" : "View";

        public string FullDisplayName => IsSheet ? Number + " - " + Name : Name;

        public string PaperDisplay => (CustomPaperSize ?? DetectedPaperSize) + " " + (CustomOrientation ?? DetectedOrientation);

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

        private string _customFileName;
        /// <summary>
        /// The base file name (no extension) every export format uses for this item.
        /// </summary>
        public string CustomFileName { get => _customFileName; set => Set(ref _customFileName, value); }

        private string _formatsDisplay;
        public string FormatsDisplay { get => _formatsDisplay; set => Set(ref _formatsDisplay, value); }

        private string _progressStatus;
        public string ProgressStatus { get => _progressStatus; set => Set(ref _progressStatus, value); }

        private string _errorMessage;
        public string ErrorMessage { get => _errorMessage; set => Set(ref _errorMessage, value); }

        private bool _isExporting;
        public bool IsExporting { get => _isExporting; set => Set(ref _isExporting, value); }

        private bool _isSuccess;
        public bool IsSuccess { get => _isSuccess; set => Set(ref _isSuccess, value); }

        private bool _isFailed;
        public bool IsFailed { get => _isFailed; set => Set(ref _isFailed, value); }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
