/*
 * An ApplicationException subtype whose constructors only forward their arguments to the base
 * class.
 */
namespace Prinetor.Windows.Shared.Workers.Prinetor
{
    using System;

    public class PrinetorWorkerException : ApplicationException
    {
        /// <summary>
        /// Keeps the causing exception as InnerException so its stack trace survives.
        /// </summary>
        public PrinetorWorkerException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public PrinetorWorkerException(string message) : base(message)
        {
        }
    }
}
