/*
 * Application class whose constructor loads the resources and startup definitions declared in its
 * XAML markup.
 */
using System.Windows;

namespace Prinetor.Windows.Analyzer
{
    public partial class App
    {
        public App()
        {
            this.InitializeComponent();
        }
    }
}
