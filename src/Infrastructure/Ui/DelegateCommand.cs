/*
 * ICommand whose enabled state is pushed by its owner through the CanExecute property rather than
 * computed per call. The parameterless-action constructor ignores the parameter.
 */
using System;
using System.Windows.Input;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ui
{
  /// <summary>
  /// A command that runs a delegate. CanExecute is a settable property, and each change raises
  /// CanExecuteChanged.
  /// </summary>
  public class DelegateCommand : ICommand
  {
    private readonly Action<object> _execute;
    private bool _canExecute;

    public DelegateCommand(Action<object> execute)
    {
      _execute = execute;
    }

    public DelegateCommand(Action execute) : this(x => execute())
    {
    }

    public event EventHandler CanExecuteChanged;

    public bool CanExecute
    {
      get { return _canExecute; }
      set
      {
        // Raising only on a real change spares bound controls needless re-queries; a new command
        // starts disabled because the field defaults to false.
        if (_canExecute == value) return;

        _canExecute = value;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    bool ICommand.CanExecute(object parameter)
    {
      return CanExecute;
    }

    public void Execute(object parameter)
    {
      _execute(parameter);
    }
  }
}
