/*
 * Lists unused families as checkable rows, all checked at first, and keeps a count label and the
 * Purge button in step with the checks. On Purge, the checked family names are copied into
 * SelectedFamilyNames and the dialog returns true, and the caller reads those names back. Cancel
 * returns false and leaves the list empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using RalroLix.FamilyManager.ProjectAudit.Models;

namespace RalroLix.FamilyManager.Views.Dialogs
{
    /// <summary>
    /// Row model for one family. IsChecked raises PropertyChanged only when the value actually
    /// changes, so bound checkboxes follow the select-all handlers.
    /// </summary>
    public class PurgeItemViewModel : INotifyPropertyChanged
    {
        public string FamilyName { get; set; }
        public string Category { get; set; }
        public int TypeCount { get; set; }
        private bool _isChecked = true;
        public bool IsChecked
        {
            get { return _isChecked; }
            set { if (_isChecked != value) { _isChecked = value; OnPropertyChanged(nameof(IsChecked)); } }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public partial class PurgeUnusedDialog : Window
    {
        public ObservableCollection<PurgeItemViewModel> Items { get; } = new ObservableCollection<PurgeItemViewModel>();
        /// <summary>
        /// Stays empty until Purge is clicked with at least one row checked.
        /// </summary>
        public List<string> SelectedFamilyNames { get; private set; } = new List<string>();

        public PurgeUnusedDialog(IEnumerable<ProjectFamilyAuditResult> unusedFamilies)
        {
            InitializeComponent();
            LstFamilies.ItemsSource = Items;

            // A null input gives an empty list, and the purge button is disabled.
            if (unusedFamilies != null)
            {
                foreach (var f in unusedFamilies)
                {
                    Items.Add(new PurgeItemViewModel
                    {
                        FamilyName = f.FamilyName,
                        Category = f.Category,
                        TypeCount = f.LoadedTypeCount,
                        IsChecked = true
                    });
                }
            }
            UpdateCount();
        }

        /// <summary>
        /// For example, 5 rows with 3 checked show "3 of 5 selected" and an enabled button labelled
        /// Purge (3). With 0 checked, the button is disabled.
        /// </summary>
        private void UpdateCount()
        {
            int selected = Items.Count(i => i.IsChecked);
            TxtSelectedCount.Text = $"{selected} of {Items.Count} selected";
            BtnPurge.Content = $"🗑️ Purge ({selected})";
            BtnPurge.IsEnabled = selected > 0;
        }

        /// <summary>
        /// Checks every row, then refreshes the count once after the loop.
        /// </summary>
        private void ChkSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            foreach (var item in Items)
            {
                item.IsChecked = true;
            }
            UpdateCount();
        }

        private void ChkSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (var item in Items)
            {
                item.IsChecked = false;
            }
            UpdateCount();
        }

        private void Item_Checked(object sender, RoutedEventArgs e)
        {
            UpdateCount();
        }

        private void BtnPurge_Click(object sender, RoutedEventArgs e)
        {
            // Takes a snapshot of the checked names at click time; if none are checked, the dialog
            // stays open.
            SelectedFamilyNames = Items.Where(i => i.IsChecked).Select(i => i.FamilyName).ToList();
            if (SelectedFamilyNames.Count == 0) return;

            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
