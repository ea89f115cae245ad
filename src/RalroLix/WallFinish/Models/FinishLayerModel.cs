using Autodesk.Revit.DB;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalroLix.WallFinish.Models
{
    /// <summary>
    /// Одна строка в таблице отделки.
    /// ОДИН СЛОТ = ОДИН ТИП СТЕНЫ (WallType).
    /// </summary>
    public class FinishLayerModel : INotifyPropertyChanged
    {
        private bool _enabled;
        private string _wallType;
        private string _example;
        private int? _order;

        /// <summary>
        /// Включён ли данный слой (чекбокс)
        /// </summary>
        public bool Enabled
        {
            get => _enabled;
            set { _enabled = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Порядковый номер слоя
        /// </summary>
        public int? Order
        {
            get => _order;
            set { _order = value; OnPropertyChanged(); }
        }


        /// <summary>
        /// Тип стены для этого слоя
        /// </summary>
        public string WallType
        {
            get => _wallType;
            set { _wallType = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Пример толщины
        /// </summary>
        public string Example
        {
            get => _example;
            set { _example = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// ElementId выбранного WallType для дальнейшей обработки
        /// </summary>
        public ElementId WallTypeId { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Элемент для ComboBox выбора уровня
    /// </summary>
    public class LevelItem : INotifyPropertyChanged
    {
        private int _id;
        private string _name;

        public int Id
        {
            get => _id;
            set { _id = value; OnPropertyChanged(); }
        }

        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(); }
        }

        public override string ToString() => Name;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
