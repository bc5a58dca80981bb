namespace Prinetor.Windows.Shared.Models
{
    /// <summary>
    /// The error body the service sends with a failed call.
    /// </summary>
    public class PrinetorError
    {
        public string description { get; set; }

        public string message { get; set; }
    }
}
