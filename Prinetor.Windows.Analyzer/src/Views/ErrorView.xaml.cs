/*
 * Code-behind for the error view; the constructor only builds the visual tree declared in
 * ErrorView.xaml.
 */
using System.Windows;
using System.Windows.Controls;

namespace Prinetor.Windows.Analyzer.Views
{
    /// <summary>
    /// Interaction logic for ErrorView.xaml
    /// </summary>
    public partial class ErrorView : System.Windows.Controls.UserControl
    {
        public ErrorView()
        {
            InitializeComponent();
        }
    }
}
