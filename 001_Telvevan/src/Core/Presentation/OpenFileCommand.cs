/*
 * Exposes a file-open picker as a bindable command. Executing it shows the Microsoft.Win32 open
 * dialog with the optional filter, then passes its nullable result and chosen file name to the
 * construction-time callback.
 */
using System;
using System.Windows.Input;

namespace Telvevan.Core.Presentation
{
    public class OpenFileCommand : ICommand
    {
        private Action<bool?, string> _callback;
        private string _filter;

        public OpenFileCommand(Action<bool?, string> callback, string filter = null)
        {
            _callback = callback;
            _filter = filter;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // Returns false only when no callback was supplied at construction.
            return _callback != null;
        }

        public void Execute(object parameter)
        {
            var d = new Microsoft.Win32.OpenFileDialog { Filter = _filter }; 
            var result = d.ShowDialog(); 

            if (_callback != null) 
            {
                // The dialog's bool? result is forwarded unchanged, so the callback itself must
                // tell true apart from false or null.
                _callback.Invoke(result, d.FileName);
            }
        }
    }
}
