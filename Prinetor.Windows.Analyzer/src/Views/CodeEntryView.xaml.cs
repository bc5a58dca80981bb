/*
 * Code-behind for the code-entry view; its constructor only builds the visual tree declared in
 * CodeEntryView.xaml, and no other logic lives here.
 */
using System.Windows;
using System.Windows.Controls;
using Prinetor.Windows.Analyzer.Workers;
using Caliburn.Micro;
using RestSharp;

namespace Prinetor.Windows.Analyzer.Views
{
    /// <summary>
    /// Interaction logic for CodeEntryView.xaml
    /// </summary>
    public partial class CodeEntryView : System.Windows.Controls.UserControl
    {
        public CodeEntryView()
        {
            InitializeComponent();
        }
    }
}
