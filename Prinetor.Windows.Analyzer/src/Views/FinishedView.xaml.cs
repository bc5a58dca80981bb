/*
 * Code-behind for the finished view; the constructor only builds the visual tree declared in
 * FinishedView.xaml.
 */
using System.Windows;
using System.Windows.Controls;

namespace Prinetor.Windows.Analyzer.Views
{
    /// <summary>
    /// Interaction logic for FinishedView.xaml
    /// </summary>
    public partial class FinishedView : System.Windows.Controls.UserControl
    {
        public FinishedView()
        {
            InitializeComponent();


        }
    }
}
