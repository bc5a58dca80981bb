using System.Windows;
using System.Windows.Controls;
using Prinetor.Windows.Analyzer.ViewModels;

namespace Prinetor.Windows.Analyzer.Views
{
    /// <summary>
    /// Interaction logic for DirectoryConnectionView.xaml
    /// </summary>
    public partial class DirectoryConnectionView : UserControl
    {
        public DirectoryConnectionView()
        {
            // Builds the detected and advanced connection fields, which Caliburn.Micro binds by
            // x:Name; the password box is not bound.
            InitializeComponent();
        }

        /// <summary>
        /// A PasswordBox cannot be bound, so its secure copy is handed to the view model on every
        /// change.
        /// </summary>
        private void CustomPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((DirectoryConnectionViewModel)DataContext).CustomPassword = ((PasswordBox)sender).SecurePassword;
        }
    }
}
