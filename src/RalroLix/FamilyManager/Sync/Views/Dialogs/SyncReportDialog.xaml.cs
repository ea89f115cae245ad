/*
 * Shows a sync report by making it the DataContext, so XAML bindings read from it; the Close
 * button closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using RalroLix.FamilyManager.Sync.Models;

namespace RalroLix.FamilyManager.Sync.Views.Dialogs
{
    public partial class SyncReportDialog : Window
    {
        public SyncReport Report { get; }

        public SyncReportDialog(SyncReport report)
        {
            InitializeComponent();
            Report = report;
            DataContext = Report;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
