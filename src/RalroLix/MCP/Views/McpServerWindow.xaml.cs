/*
 * The window of the embedded MCP server: start/stop, port and auto-start settings, endpoint links,
 * AI-client setup and the activity log, all bound to McpServerViewModel.
 */
using System.Windows;
using RalroLix.MCP.ViewModels;

namespace RalroLix.MCP.Views
{
    public partial class McpServerWindow : Window
    {
        public McpServerWindow(McpServerViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
