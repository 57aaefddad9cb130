/*
 * Exposes a folder picker as a bindable command. Executing it shows a Windows Forms folder
 * browser, then hands the dialog outcome and the selected path to the callback given at
 * construction.
 */
using System;
using System.Windows.Forms;
using System.Windows.Input;

namespace Telvevan.Core.Presentation
{
    public class BrowseFolderCommand : ICommand
    {
        private Action<bool?, string> _callback;

        public BrowseFolderCommand(Action<bool?, string> callback) 
        {
            _callback = callback;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // With no callback the command reports itself as unable to run, so any bound control
            // stays disabled.
            return _callback != null;
        }

        public void Execute(object parameter)
        {
            // The callback runs inside the using block, so SelectedPath is read before the dialog
            // is disposed.
            using (var d = new FolderBrowserDialog())
            {
                var result = d.ShowDialog();

                if (_callback != null)
                {
                    _callback.Invoke(result.HasFlag(DialogResult.OK), d.SelectedPath);
                }
            }
        }
    }
}
