/*
 * Code-behind for the blocked-account view; its constructor only builds the visual tree declared
 * in BlockedAccountView.xaml.
 */
using Caliburn.Micro;
using Prinetor.Windows.Analyzer.Workers;

namespace Prinetor.Windows.Analyzer.Views
{
    /// <summary>
    /// Interaction logic for BlockedAccountView.xaml
    /// </summary>
    public partial class BlockedAccountView : System.Windows.Controls.UserControl
    {

        public BlockedAccountView()
        {
            InitializeComponent();
        }
    }
}
