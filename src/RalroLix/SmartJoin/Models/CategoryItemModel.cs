/*
 * Rows of the Smart Join window: a category with its element count and its element types, each
 * ticked on or off and ordered by priority.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace RalroLix.SmartJoin.Models
{
    public class CategoryItemModel : INotifyPropertyChanged
    {
        private string _name;
        private BuiltInCategory _category;
        private int _priorityOrder;
        private bool _isSelected;
        private int _elementCount;

        public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
        public BuiltInCategory Category { get => _category; set { _category = value; OnPropertyChanged(); } }
        public int PriorityOrder { get => _priorityOrder; set { _priorityOrder = value; OnPropertyChanged(); } }
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }
        public int ElementCount { get => _elementCount; set { _elementCount = value; OnPropertyChanged(); } }
        public ObservableCollection<TypeItemModel> ElementTypes { get; } = new ObservableCollection<TypeItemModel>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class TypeItemModel : INotifyPropertyChanged
    {
        private string _name;
        private bool _isSelected;
        private int _priorityOrder;

        public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
        public ElementId TypeId { get; set; }
        public BuiltInCategory Category { get; set; }
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }
        public int PriorityOrder { get => _priorityOrder; set { _priorityOrder = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
