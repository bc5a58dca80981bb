/*
 * When the control is built, it loads the embedded EULA RTF bytes into the view's rich text box.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;


using Prinetor.Windows.Analyzer.Helpers;

namespace Prinetor.Windows.Analyzer.Views
{
    /// <summary>
    /// Interaction logic for EulaView.xaml
    /// </summary>
    public partial class EulaView : UserControl
    {
        public EulaView()
        {
            InitializeComponent();

            using (var stream = new MemoryStream(Helpers.Resources.EulaDocument))
            {
                stream.Position = 0;

                // Selecting everything first makes Load replace the whole document with the RTF,
                // instead of inserting it at the caret.
                this.EULADocument.SelectAll();
                this.EULADocument.Selection.Load(stream, DataFormats.Rtf);
            }
        }
    }
}
