/*
 * One layer of a wall type's compound structure, as the grouping code and the group editor see it.
 * GroupName raises PropertyChanged so the editor can rebuild its preview when a layer is moved to
 * another group.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace RalroLix.Modules.WallSplit.LayerSplit.Models
{
    public class LayerInfo : INotifyPropertyChanged
    {
        private string _groupName;
        private bool _isEnabled = true;

        /// <summary>Position of the layer in the full structure, exterior first.</summary>
        public int LayerIndex { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public string FunctionName { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public string MaterialName { get; set; }
        public double ThicknessFeet { get; set; }
        public double ThicknessMm { get; set; }
        public bool IsCoreLayer { get; set; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set { _isEnabled = value; OnPropertyChanged(); }
        }

        public string GroupName
        {
            get => _groupName;
            set { _groupName = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
