/*
 * Shows the standard WPF message box and returns true only for OK; Cancel, or closing the box,
 * yields false.
 */
using System.Windows;

namespace Prinetor.Windows.Analyzer.Helpers
{
    public class StandardMessageBox : IMessageBox
    {
        public bool ConfirmOkCancel(Window owner, string title, string message)
        {
            if (MessageBox.Show(owner, message, title, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                return true;
            return false;
        }
    }
}
