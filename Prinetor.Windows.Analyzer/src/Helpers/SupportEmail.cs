using System;
using System.Diagnostics;

namespace Prinetor.Windows.Analyzer.Helpers
{
    /// <summary>
    /// Opens the user's mail program with a message to support, ready to send.
    /// </summary>
    static class SupportEmail
    {
        private const string Address = "support@service.example";

        public static void Open(string subject, string body)
        {
            Process.Start(string.Format("mailto:{0}?subject={1}&body={2}", Address, Uri.EscapeDataString(subject ?? ""), Uri.EscapeDataString(body ?? "")));
        }
    }
}
