/*
 * Code-behind for the new-version view; the constructor only builds the visual tree declared in
 * NewVersionView.xaml.
 */
using System.Windows;
using System.Windows.Controls;

namespace Prinetor.Windows.Analyzer.Views
{
    /// <summary>
    /// Interaction logic for NewVersionView.xaml
    /// </summary>
    public partial class NewVersionView : System.Windows.Controls.UserControl
    {
        public NewVersionView()
        {
            InitializeComponent();
        }
    }
}
