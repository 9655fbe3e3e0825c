/*
 * Implements WPF ICommand for view-model bindings. RelayCommand runs a delegate at once.
 * AsyncRelayCommand awaits a task and reports itself disabled while that task runs, and
 * AsyncParameterCommand opens its protected constructor so the bound parameter reaches the
 * delegate. All of them route CanExecuteChanged to CommandManager.RequerySuggested, so WPF
 * re-queries CanExecute after its own input events or after InvalidateRequerySuggested.
 */
using System.Windows.Input;

namespace BastionFirewall.ViewModels;

/// <summary>
/// 同步命令。CanExecuteChanged 跟随 CommandManager.RequerySuggested。
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute) : this(_ => execute()) { }

    /// <summary>
    /// Only this overload sets _canExecute, and CanExecute ignores the command parameter.
    /// </summary>
    public RelayCommand(Action execute, Func<bool> canExecute) : this(_ => execute()) => _canExecute = canExecute;

    public RelayCommand(Action<object?> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}

/// <summary>
/// 异步命令：运行期间不可再次执行。
/// </summary>
public class AsyncRelayCommand : ICommand
{
    private readonly Func<object, Task> _execute;
    private bool _running;

    public AsyncRelayCommand(Func<Task> execute) : this(_ => execute()) { }

    protected AsyncRelayCommand(Func<object, Task> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !_running;

    /// <summary>
    /// Because this is async void, an exception from the task is rethrown on the dispatcher, after
    /// finally has reset _running.
    /// </summary>
    public async void Execute(object? parameter)
    {
        // Rejects a second call that arrives before WPF has re-queried CanExecute and disabled the
        // control.
        if (_running) return;
        _running = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _execute(parameter);
        }
        finally
        {
            _running = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}

/// <summary>
/// 带参数的异步命令（参数为绑定的 CommandParameter）。
/// </summary>
public sealed class AsyncParameterCommand : AsyncRelayCommand
{
    public AsyncParameterCommand(Func<object, Task> execute) : base(execute) { }
}
