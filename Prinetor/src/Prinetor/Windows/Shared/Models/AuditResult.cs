using System.Collections.Generic;

namespace Prinetor.Windows.Shared.Models
{
    /// <summary>
    /// The errors one user has against the audiences checked so far.
    /// </summary>
    public class AuditResult
    {
        public AuditResult()
        {
            Errors = new List<AuditError>();
        }

        public AuditResult(User user, List<AuditError> errors)
        {
            User = user;
            Errors = errors ?? new List<AuditError>();
        }

        public User User { get; set; }

        public List<AuditError> Errors { get; set; }

        /// <summary>
        /// Adds the errors of another result for the same user, e.g. from another audience.
        /// </summary>
        public void Merge(AuditResult other)
        {
            Errors.AddRange(other.Errors);
        }
    }
}
