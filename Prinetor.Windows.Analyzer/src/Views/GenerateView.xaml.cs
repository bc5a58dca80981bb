/*
 * Code-behind for the generate view; the constructor only builds the visual tree declared in
 * GenerateView.xaml.
 */
using System.Windows;
using System.Windows.Controls;

namespace Prinetor.Windows.Analyzer.Views
{
    /// <summary>
    /// Interaction logic for GenerateView.xaml
    /// </summary>
    public partial class GenerateView : System.Windows.Controls.UserControl
    {
        public GenerateView()
        {
            InitializeComponent();
        }
    }
}
