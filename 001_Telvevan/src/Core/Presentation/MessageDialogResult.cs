namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// Answer of ViewModelBase.ShowOkCancelDialog; numbers follow System.Windows.MessageBoxResult.
    /// </summary>
    public enum MessageDialogResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,

        Ok = OK,
    }
}
