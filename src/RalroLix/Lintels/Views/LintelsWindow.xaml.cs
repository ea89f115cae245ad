/*
 * Code-behind of the lintels window. The schedule tab binds LintelsSchedulesViewModel; the
 * creation tab binds the lintel settings model and queues the preview or the creation over
 * openings for the handler, which hands the report back to the result box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.UI;
using RalroLix.Lintels.Models;
using RalroLix.Lintels.ViewModels;
using ScheduleExport;

namespace RalroLix.Lintels.Views
{
    public partial class LintelsWindow : Window
    {
        private readonly LintelEventHandler _handler;
        private readonly ExternalEvent _exEvent;
        private readonly LintelSettingsModel _creationSettings;

        public LintelsWindow(LintelsSchedulesViewModel viewModel, LintelEventHandler handler, ExternalEvent exEvent,
            LintelSettingsModel creationSettings, IList<string> beamTypes)
        {
            InitializeComponent();
            DataContext = viewModel;
            _handler = handler;
            _exEvent = exEvent;
            _creationSettings = creationSettings;

            ScopeCombo.ItemsSource = Enum.GetValues(typeof(LintelScope));
            PlacementCombo.ItemsSource = Enum.GetValues(typeof(LintelPlacementOption));
            BeamTypeCombo.ItemsSource = beamTypes;
            CreationPanel.DataContext = creationSettings;

            _handler.OnCreationResult = ShowCreationResult;
        }

        private void PreviewLintels_Click(object sender, RoutedEventArgs e) => Queue(LintelAction.AnalyzeLintels);

        private void CreateLintels_Click(object sender, RoutedEventArgs e) => Queue(LintelAction.CreateLintels);

        private void Queue(LintelAction action)
        {
            CreationResultText.Text = "Processing...";
            _handler.CurrentAction = action;
            _handler.CreationSettings = _creationSettings;
            _exEvent.Raise();
        }

        private void ShowCreationResult(LintelExecutionResult result)
        {
            Dispatcher.Invoke(() =>
            {
                string status = result.Success
                    ? $"Lintels: {result.CreatedLintelsCount} created, {result.SkippedOpeningsCount} openings skipped."
                    : "Lintel creation failed.";
                CreationResultText.Text = status + Environment.NewLine
                    + string.Join(Environment.NewLine, result.Errors) + Environment.NewLine
                    + string.Join(Environment.NewLine, result.LogMessages);
            });
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
