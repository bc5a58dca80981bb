using System.Windows;

namespace Prinetor.Windows.Analyzer.Views
{
    /// <summary>
    /// Interaction logic for SplashView.xaml
    /// </summary>
    public partial class SplashView : Window
    {
        public SplashView()
        {
            // SplashViewModel closes this window when it opens the shell.
            InitializeComponent();
        }
    }
}
