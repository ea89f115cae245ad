/*
 * Holds the state of a dialog where the user names a sheet set to save, either by typing a new
 * name or by picking an existing set. Picking an existing set copies its name into SetName, so
 * saving then targets that set. The list of existing names is filled once, from the constructor.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RalroLix.Publish.ViewModels
{
    /// <summary>
    /// View model for the "Save Set" dialog.
    /// </summary>
    public class SaveSetDialogViewModel : BaseViewModel
    {
        private string _setName = "";
        public string SetName
        {
            get => _setName;
            set
            {
                _setName = value;
                OnPropertyChanged(nameof(SetName));
            }
        }

        private string _selectedExistingSet = "";
        public string SelectedExistingSet
        {
            get => _selectedExistingSet;
            set
            {
                _selectedExistingSet = value;
                // A null or empty selection leaves the typed name alone, so clearing the pick does
                // not wipe SetName.
                if (!string.IsNullOrEmpty(value))
                {
                    SetName = value;
                }
                OnPropertyChanged(nameof(SelectedExistingSet));
            }
        }

        public ObservableCollection<string> ExistingSets { get; } = new ObservableCollection<string>();

        public SaveSetDialogViewModel(IEnumerable<string> existingSets)
        {
            if (existingSets != null)
            {
                foreach (var s in existingSets)
                {
                    ExistingSets.Add(s);
                }
            }
        }
    }
}
