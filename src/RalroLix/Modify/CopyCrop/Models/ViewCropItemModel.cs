/*
 * One eligible view as the dialog lists it, with the crop facts gathered when views were collected
 * and a selection flag the user toggles. Only IsSelected raises change notifications, which the
 * view model relays into its counts; the other values are set once. The badge properties pick one
 * status by priority: scope box first, then sketched shape, then crop active, then inactive.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace RalroLix.Modify.CopyCrop.Models
{
    public class ViewCropItemModel : INotifyPropertyChanged
    {
        public ElementId ViewId { get; set; }
        public string ViewName { get; set; }
        public ViewType ViewType { get; set; }
        public string ViewTypeDisplay { get; set; }
        public string LevelName { get; set; }

        public bool HasScopeBox { get; set; }
        public string ScopeBoxName { get; set; }
        public bool HasCustomShape { get; set; }

        public bool IsCropActive { get; set; }
        public bool IsCropVisible { get; set; }
        public bool HasAnnotationCrop { get; set; }
        public bool IsActiveView { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        /// <summary>
        /// A scope box outranks a sketched shape, so a view with both shows "Scope Box (name)";
        /// ScopeBoxName is the element's name, or "Scope Box" when the element was not found.
        /// </summary>
        public string StatusBadgeText
        {
            get
            {
                if (HasScopeBox) return "Scope Box (" + ScopeBoxName + ")";
                if (HasCustomShape) return "Sketched Shape";
                if (IsCropActive) return "Crop Active";
                return "Crop Inactive";
            }
        }

        /// <summary>
        /// Background and text colours follow the same priority as StatusBadgeText, so each badge's
        /// colours agree with its text.
        /// </summary>
        public string StatusBadgeBg
        {
            get
            {
                if (HasScopeBox) return "#312028"; // red tinted
                if (HasCustomShape) return "#2B213A"; // purple tinted
                if (IsCropActive) return "#1E332A"; // green tinted
                return "#282936"; // neutral
            }
        }

        public string StatusBadgeFg
        {
            get
            {
                if (HasScopeBox) return "#F38BA8"; // soft red txt
                if (HasCustomShape) return "#CBA6F7"; // soft purple txt
                if (IsCropActive) return "#A6E3A1"; // soft green txt
                return "#9399B2"; // soft gray txt
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
