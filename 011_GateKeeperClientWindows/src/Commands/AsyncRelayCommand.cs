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
    /// Runs the view model's method when the bound control fires, with or without the command parameter. It can always
    /// execute.
    /// </summary>
    public class AsyncRelayCommand : IAsyncRelayCommand
    {
        private readonly Func<object, Task> _execute;

        public AsyncRelayCommand(Func<object, Task> execute)
        {
            _execute = execute;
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

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => true;

        public async void Execute(object parameter) => await ExecuteAsync(parameter);

        public Task ExecuteAsync(object parameter) => _execute(parameter);
    }
}
