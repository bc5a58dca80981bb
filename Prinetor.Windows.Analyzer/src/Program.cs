/*
 * Entry point that runs the WPF App's Main on an STA thread.
 */
using Caliburn.Micro;
using System;

namespace Prinetor.Windows.Analyzer
{
    public class Program
    {
        [STAThread]
        public static void Main()
        {
            App.Main();
        }
    }
}
