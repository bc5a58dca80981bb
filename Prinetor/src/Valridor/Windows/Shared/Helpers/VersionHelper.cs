namespace Valridor.Windows.Shared.Helpers
{
    // .NET Framework
    using System;
    using System.Reflection;

    /// <summary>
    /// Version lookups through reflection; either method can return null.
    /// </summary>
    public class VersionHelper
    {

        /// <summary>
        /// CurrentAssemblyVersion returns the version number of current assembly
        /// </summary>
        /// <returns>version number of the current assembly</returns>
        public static Version CurrentAssemblyVersion()
        {
            // Reports the assembly that called this method, not this helper's assembly; inlining
            // can affect which caller is seen.
            return Assembly.GetCallingAssembly()?.GetName()?.Version;
        }

        /// <summary>
        /// CurrentExecutingAssemblyVersion returns the version number of the current executing assembly
        /// </summary>
        /// <returns>the version number of the current executing assembly</returns>
        public static Version CurrentExecutingAssemblyVersion()
        {
            // The entry assembly is null when hosted from unmanaged code, hence the null check.
            Assembly executingAssembly = Assembly.GetEntryAssembly();

            if (executingAssembly != null)
            {
                return executingAssembly.GetName().Version;
            }

            return null;
        }
    }
}
