/*
 * Code-behind for the message view; the constructor only builds the visual tree declared in
 * MessageView.xaml.
 */
using System.Windows;
using System.Windows.Controls;

namespace Prinetor.Windows.Analyzer.Views
{
    /// <summary>
    /// Interaction logic for MessageView.xaml
    /// </summary>
    public partial class MessageView : System.Windows.Controls.UserControl
    {
        public MessageView()
        {
            InitializeComponent();
        }
    }
}
