/*
 * Abstracts an OK/Cancel confirmation prompt shown over an owner window.
 */
using System.Windows;

namespace Prinetor.Windows.Analyzer.Helpers
{
    public interface IMessageBox
    {
        bool ConfirmOkCancel(Window owner, string title, string message);
    }
}
