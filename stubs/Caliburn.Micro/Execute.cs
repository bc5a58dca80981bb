// Stand-in for Caliburn.Micro 3, written for this project from its callers (not the real source).
// Execute itself names no WPF type; the dispatcher is reached only through UIDispatcher's methods,
// so under Mono (no PresentationFramework) or with no Application the action runs inline.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    public static class Execute
    {
        static bool wpfMissing;

        /// <summary>Runs the action on the UI thread and waits; inline when already there or when there is no Application.</summary>
        public static void OnUIThread(this Action action)
        {
            var dispatcher = CurrentDispatcher();
            if (dispatcher == null) action();
            else UIDispatcher.Invoke(dispatcher, action);
        }

        /// <summary>The Application's Dispatcher (as object), or null when there is none or WPF cannot load.</summary>
        static object CurrentDispatcher()
        {
            if (wpfMissing) return null;
            try { return UIDispatcher.Current(); }
            catch (Exception e) when (e is FileNotFoundException || e is FileLoadException || e is TypeLoadException || e is BadImageFormatException)
            {
                wpfMissing = true;
                return null;
            }
        }
    }

    /// <summary>The only place the Execute paths touch WPF; signatures use object so callers JIT without it.</summary>
    static class UIDispatcher
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object Current() => Application.Current?.Dispatcher;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Invoke(object dispatcher, Action action)
        {
            var d = (Dispatcher)dispatcher;
            if (d.CheckAccess()) action();
            else d.Invoke(action);
        }
    }
}
