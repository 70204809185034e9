using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace GateKeeper.Client.Windows.Commands
{
    /// <summary>
    /// A command whose work is asynchronous; ExecuteAsync lets code run it and wait for it.
    /// </summary>
    public interface IAsyncRelayCommand : ICommand
    {
        Task ExecuteAsync(object parameter);
    }

    /// <summary>
    /// Runs the view model's method when the bound control fires, with or without the command parameter. It can execute
    /// unless a canExecute test says otherwise; InvalidateCommand asks the bound controls to test again.
    /// </summary>
    public class AsyncRelayCommand : IAsyncRelayCommand
    {
        private readonly Func<object, Task> _execute;
        private readonly Func<object, bool> _canExecute;

        public AsyncRelayCommand(Func<object, Task> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public AsyncRelayCommand(Func<Task> execute) : this(_ => execute())
        {
        }

        public AsyncRelayCommand(Action execute) : this(_ =>
        {
            execute();
            return Task.CompletedTask;
        })
        {
        }

        public AsyncRelayCommand(Action<object> execute, Func<object, bool> canExecute = null) : this(parameter =>
        {
            execute(parameter);
            return Task.CompletedTask;
        }, canExecute)
        {
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void InvalidateCommand() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        public async void Execute(object parameter) => await ExecuteAsync(parameter);

        public Task ExecuteAsync(object parameter) => _execute(parameter);
    }
}
