/*
 * Adapts delegates to WPF's ICommand, in either a parameterless form or a form that takes the
 * command parameter. Each constructor fills only its own pair of fields, and CanExecute and
 * Execute call whichever pair is set.
 */
using System.Windows.Input;

namespace SOLRONIX
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        private readonly Action<object> _executeWithParam;
        private readonly Func<object, bool> _canExecuteWithParam;

        /// <summary>
        /// Only _execute and _canExecute are set here. The parameter-taking fields stay null, so
        /// Execute ignores its argument.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public RelayCommand(Action<object> executeWithParam, Func<object, bool> canExecuteWithParam = null)
        {
            _executeWithParam = executeWithParam ?? throw new ArgumentNullException(nameof(executeWithParam));
            _canExecuteWithParam = canExecuteWithParam;
        }

        /// <summary>
        /// The parameterless predicate is checked first. With no predicate at all, the command is
        /// always enabled.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            if (_canExecute != null)
                return _canExecute();
            else if (_canExecuteWithParam != null)
                return _canExecuteWithParam(parameter);

            return true;
        }

        /// <summary>
        /// Each constructor sets only one execute delegate, so exactly one of these two calls runs.
        /// </summary>
        public void Execute(object parameter)
        {
            if (_execute != null)
                _execute();

            if (_executeWithParam != null)
                _executeWithParam(parameter);
        }

        /// <summary>
        /// Subscribers are handed to CommandManager.RequerySuggested, so WPF re-queries CanExecute
        /// on its own and this class never raises the event.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
