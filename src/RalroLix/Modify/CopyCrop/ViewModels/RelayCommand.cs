/*
 * Adapts delegates to WPF's ICommand so a view model can expose actions to buttons. Execute runs
 * the stored action, CanExecute asks the optional predicate, and re-evaluation is driven by WPF's
 * command manager.
 */
using System;
using System.Windows.Input;

// Khởi tạo 1 command WPF
// RelayCommand cho WPF

namespace RalroLix.Modify.CopyCrop.ViewModels
{
    // Đây là 1 command WPF "chuẩn"
    public class RelayCommand : ICommand
    {
        // Khởi tạo 2 field
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        // Khởi tạo 1 hàm để thực hiện command
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// For actions that take no parameter (the Smart Match palette's commands).
        /// </summary>
        public RelayCommand(Action execute)
            : this(_ => execute(), null)
        {
            if (execute == null) throw new ArgumentNullException(nameof(execute));
        }

        /// <summary>
        /// With no predicate the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter)
            => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter)
            => _execute(parameter);

        // Thông qua WPF UI vì event (sự kiện)
        public event EventHandler CanExecuteChanged
        {
            // Handlers are attached to CommandManager.RequerySuggested, so WPF re-queries
            // CanExecute on its own triggers, such as input and focus changes.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
