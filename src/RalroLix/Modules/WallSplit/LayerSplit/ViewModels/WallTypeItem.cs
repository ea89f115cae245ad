/*
 * A checkbox row for a wall type in a list. IsSelected starts as true and raises change
 * notification, while Id, Name and WallType are plain properties with no notification.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace RalroLix.Modules.WallSplit.LayerSplit.ViewModels
{
    public class WallTypeItem : INotifyPropertyChanged
    {
        private bool _isSelected = true; // Default to selected

        public bool IsSelected
        {
            get => _isSelected;
            set 
            { 
                _isSelected = value; 
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public ElementId Id { get; set; }
        public string Name { get; set; }
        public WallType WallType { get; set; } // Store reference to original object

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
