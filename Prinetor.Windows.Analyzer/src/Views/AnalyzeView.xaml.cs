/*
 * Code-behind for the analysis view; the constructor only builds the visual tree declared in
 * AnalyzeView.xaml.
 */
using System.Windows;
using System.Windows.Controls;


namespace Prinetor.Windows.Analyzer.Views
{
    /// <summary>
    /// Interaction logic for AnalyzeView.xaml
    /// </summary>
    public partial class AnalyzeView : System.Windows.Controls.UserControl
    {
        public AnalyzeView()
        {
            this.InitializeComponent();
        }
    }
}
