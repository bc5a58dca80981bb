using System.Windows;

namespace Prinetor.Windows.Analyzer.Views
{
    /// <summary>
    /// Interaction logic for ShellView.xaml
    /// </summary>
    public partial class ShellView : Window
    {
        public ShellView()
        {
            // ActiveItem shows the view of the shell's current screen.
            InitializeComponent();
        }
    }
}
