using System;
using System.Windows.Input;

namespace Garlelio
{
    /// <summary>
    /// Command that runs an action, optionally guarded by a can-execute test.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> ExecuteAction;
        private readonly Func<object, bool> CanExecuteTest;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action<object> Execute, Func<object, bool> CanExecute = null)
        {
            ExecuteAction = Execute;
            CanExecuteTest = CanExecute;
        }

        public bool CanExecute(object Parameter)
        {
            return CanExecuteTest == null || CanExecuteTest(Parameter);
        }

        public void Execute(object Parameter)
        {
            ExecuteAction(Parameter);
        }
    }
}
