/*
 * Backs the grouping editor. It holds the enabled layers, the group names a layer can be assigned
 * to, and a text preview of the walls the grouping will produce. A change to any layer's GroupName
 * rebuilds the preview, and the three commands assign or add names in bulk. When the dialog closes
 * with OK, GetResultGroups turns the current assignment into LayerGroup objects by the same
 * grouping rules as the preview, so what was shown is what gets returned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using RalroLix.WallFinish.ViewModels;
using RalroLix.Modules.WallSplit.LayerSplit.Models;

namespace RalroLix.Modules.WallSplit.LayerSplit.ViewModels
{
    public class LayerGroupEditorViewModel : INotifyPropertyChanged
    {
        public ObservableCollection<LayerInfo> Layers { get; set; } = new ObservableCollection<LayerInfo>();
        public ObservableCollection<string> AvailableGroups { get; set; } = new ObservableCollection<string>();

        private string _livePreviewText;
        public string LivePreviewText
        {
            get => _livePreviewText;
            set { _livePreviewText = value; OnPropertyChanged(nameof(LivePreviewText)); }
        }

        public ICommand CreateGroupCommand { get; }
        public ICommand AutoGroupCommand { get; }
        public ICommand ResetGroupsCommand { get; }

        public LayerGroupEditorViewModel(List<LayerInfo> layers)
        {
            // Only layers with IsEnabled set are kept, so disabled layers never reach the preview
            // or the result groups.
            foreach (var l in layers.Where(x => x.IsEnabled))
            {
                l.PropertyChanged += Layer_PropertyChanged;
                this.Layers.Add(l);
            }

            // These are the default names on offer. Layers keep whatever GroupName they arrived
            // with.
            AvailableGroups.Add("Exterior Finish");
            AvailableGroups.Add("Core Structure");
            AvailableGroups.Add("Interior Finish");

            CreateGroupCommand = new RelayCommand(_ => CreateNewGroup());
            AutoGroupCommand = new RelayCommand(_ => AutoGroup());
            ResetGroupsCommand = new RelayCommand(_ => ResetGroups());

            UpdateLivePreview();
        }

        private void Layer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LayerInfo.GroupName))
            {
                UpdateLivePreview();
            }
        }

        private void CreateNewGroup()
        {
            // The name is built from the list size, so with the three defaults it is "Group 4". If
            // that name is already in the list, nothing is added.
            int nextId = AvailableGroups.Count + 1;
            string newName = $"Group {nextId}";
            if (!AvailableGroups.Contains(newName))
            {
                AvailableGroups.Add(newName);
            }
        }

        private void AutoGroup()
        {
            foreach (var layer in Layers)
            {
                if (layer.IsCoreLayer)
                {
                    layer.GroupName = "Core Structure";
                }
                else
                {
                    // Layers before the first core layer count as exterior and all others as
                    // interior. If there is no core layer, every non-core layer becomes interior.
                    // For example, indices 0 and 1 as finish, 2 as core and 3 as finish give
                    // Exterior, Exterior, Core, Interior.
                    int? coreIndex = Layers.FirstOrDefault(c => c.IsCoreLayer)?.LayerIndex;
                    if (coreIndex.HasValue && layer.LayerIndex < coreIndex.Value)
                    {
                        layer.GroupName = "Exterior Finish";
                    }
                    else
                    {
                        layer.GroupName = "Interior Finish";
                    }
                }
            }
            UpdateLivePreview();
        }

        private void ResetGroups()
        {
            // Gives each layer its own numbered group, so the split yields one wall per layer. Any
            // new names are added to the choice list.
            int id = 1;
            foreach(var layer in Layers)
            {
                layer.GroupName = $"Group {id++}";
                if (!AvailableGroups.Contains(layer.GroupName))
                    AvailableGroups.Add(layer.GroupName);
            }
            UpdateLivePreview();
        }

        public void UpdateLivePreview()
        {
            var grouped = new Dictionary<string, List<LayerInfo>>();
            foreach (var layer in Layers)
            {
                // A blank GroupName is treated as "Group 1", so unassigned layers merge with any
                // layer explicitly placed in Group 1.
                string grp = string.IsNullOrWhiteSpace(layer.GroupName) ? "Group 1" : layer.GroupName;
                if (!grouped.ContainsKey(grp)) grouped[grp] = new List<LayerInfo>();
                grouped[grp].Add(layer);
            }

            int groupNum = 1;
            string text = "";
            // Walls are numbered in the dictionary's enumeration order, and each wall lists its
            // layers in Layers order.
            foreach (var g in grouped)
            {
                text += $"═══ Wall {groupNum++}: {g.Key} ═══\n";
                foreach (var layer in g.Value)
                {
                    text += $"  • {layer.MaterialName} ({layer.FunctionName}, {layer.ThicknessMm} mm)\n";
                }
                text += "\n";
            }
            // TrimEnd drops the blank line after the last group.
            LivePreviewText = text.TrimEnd();
        }

        public List<LayerGroup> GetResultGroups()
        {
            var groups = new List<LayerGroup>();
            var grouped = new Dictionary<string, List<LayerInfo>>();

            foreach (var layer in Layers)
            {
                // The same blank-name rule as the preview applies, so the returned groups match
                // what was shown.
                string grp = string.IsNullOrWhiteSpace(layer.GroupName) ? "Group 1" : layer.GroupName;
                if (!grouped.ContainsKey(grp)) grouped[grp] = new List<LayerInfo>();
                grouped[grp].Add(layer);
            }

            foreach (var g in grouped)
            {
                groups.Add(new LayerGroup
                {
                    GroupName = g.Key,
                    Layers = g.Value
                });
            }
            return groups;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
