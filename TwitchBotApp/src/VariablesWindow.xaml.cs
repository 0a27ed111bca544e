/*
 * Lists the template variables from CommandTemplateRenderer.SupportedVariables in an observable
 * collection that the view binds to through DataContext; closing only raises CloseRequested for
 * the host to handle.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using TwitchBotApp.Services;

namespace TwitchBotApp
{
    public partial class VariablesWindow : UserControl
    {
        public ObservableCollection<VariableDefinition> Variables { get; } =
            new ObservableCollection<VariableDefinition>(CommandTemplateRenderer.SupportedVariables);

        public event EventHandler CloseRequested;

        public VariablesWindow()
        {
            InitializeComponent();
            DataContext = this;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
