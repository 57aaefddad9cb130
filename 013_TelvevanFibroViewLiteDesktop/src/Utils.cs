using System.Windows;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Desktop
{
    public static class Utils
    {
        /// <summary>
        /// Asks an OK/Cancel question in the application's message box.
        /// </summary>
        public static MessageBoxResult ShowQuestionMessage(string message, string caption)
        {
            return CustomMessageBox.Show(message, caption, MessageBoxButton.OKCancel, MessageBoxImage.Question);
        }
    }
}
