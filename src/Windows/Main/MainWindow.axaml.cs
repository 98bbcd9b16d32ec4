/*
 * Loads the main window's layout and maps keyboard shortcuts on the first tab to commands of a
 * MainWindowModelBase data context. A tunnel-phase key handler sees keys before the focused child
 * control does, and it steps aside while a TextBox has focus. When the window closes, a data
 * context that is IAsyncDisposable is disposed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using FluentAvalonia.UI.Controls;

namespace ImagePicker.Windows.Main
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Closed += (_, _) => OnClosed();
            // Tunnel routing lets the window take arrows, Space and Enter before a focused child
            // control can consume them.
            AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            MainTabControl = this.FindControl<TabControl>("MainTabControl")!;
        }

        private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
        {
            if (DataContext is not MainWindowModelBase viewModel) return;
            // Shortcuts work only while the first tab is selected.
            if (MainTabControl.SelectedIndex != 0) return;
            if (IsEditableControlFocused()) return;
            switch (e.Key)
            {
                case Key.Left:
                case Key.H:
                    viewModel.PreviousMemberCommand.Execute();
                    // Marking the event handled stops it from travelling on to the focused
                    // control.
                    e.Handled = true;
                    break;
                case Key.Right:
                case Key.L:
                    viewModel.NextMemberCommand.Execute();
                    e.Handled = true;
                    break;
                case Key.Up:
                case Key.K:
                    viewModel.PreviousGroupCommand.Execute();
                    e.Handled = true;
                    break;
                case Key.Down:
                case Key.J:
                    viewModel.NextGroupCommand.Execute();
                    e.Handled = true;
                    break;
                case Key.Space:
                    viewModel.ToggleCurrentSelectionCommand.Execute();
                    e.Handled = true;
                    break;
                case Key.Enter:
                    viewModel.ApplyCommand.Execute();
                    e.Handled = true;
                    break;
                // The guard sends a plain Z to no case, while both Ctrl+Z and U undo.
                case Key.Z when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                case Key.U:
                    viewModel.UndoCommand.Execute();
                    e.Handled = true;
                    break;
            }
        }

        private bool IsEditableControlFocused()
        {
            var focusedElement = TopLevel.GetTopLevel(this)
                ?.FocusManager
                ?.GetFocusedElement();
            // This is false when there is no top level or no focused element.
            return focusedElement is TextBox;
        }

        private async void OnClosed()
        {
            if (DataContext is IAsyncDisposable disposable)
            {
                // The Closed handler returns before this await finishes, so disposal ends after
                // the event.
                await disposable.DisposeAsync();
            }
        }
    }
}
