/*
 * One parameter read from a source element (or its type), with its stored value and how to find
 * it again on a target: built-in id, shared GUID, then name. IsSelected is bound to a checkbox,
 * so it raises a change notice.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace RalroLix.Modify.SmartMatch.Models
{
    public class ParameterMatchItem : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string GroupName { get; set; }
        public string DisplayValue { get; set; }
        public StorageType StorageType { get; set; }
        public BuiltInParameter BuiltInParam { get; set; } = BuiltInParameter.INVALID;
        public Guid SharedParamGuid { get; set; } = Guid.Empty;

        /// <summary>
        /// A shared parameter is one collected with its GUID.
        /// </summary>
        public bool IsShared => SharedParamGuid != Guid.Empty;

        public bool IsRecommended { get; set; }
        public object RawValue { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }

    /// <summary>
    /// A parameter of an element type; read and written the same way as an instance parameter.
    /// </summary>
    public class TypeParameterMatchItem : ParameterMatchItem
    {
    }
}
