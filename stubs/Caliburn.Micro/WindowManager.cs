// Stand-in for Caliburn.Micro 3, written for this project from its callers (not the real source).
// IWindowManager names no WPF type; WindowManager is WPF-dependent.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Caliburn.Micro
{
    public interface IWindowManager
    {
        void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null);
    }

    /// <summary>
    /// Shows a view model's view (located by ViewLocator, bound by ViewModelBinder) in a window: the view
    /// itself when it is a Window, otherwise a new Window sized to it. The model is activated when the
    /// window is created; closing the window first asks IGuardClose.CanClose (false cancels), and once
    /// closed the model is deactivated with close = true.
    /// </summary>
    public class WindowManager : IWindowManager
    {
        public virtual void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null) =>
            CreateWindow(rootModel, context, settings).Show();

        protected virtual Window CreateWindow(object rootModel, object context, IDictionary<string, object> settings)
        {
            var view = ViewLocator.LocateForModel(rootModel, null, context);
            var window = view as Window;
            if (window == null)
            {
                // A view that is not a Window is hosted in a new one, owned by the active window if any.
                window = new Window { Content = view, SizeToContent = SizeToContent.WidthAndHeight };
                ViewModelBinder.SetIsGenerated(window, true);
                var owner = InferOwnerOf(window);
                window.WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
                if (owner != null) window.Owner = owner;
            }

            ViewModelBinder.Bind(rootModel, window, context);

            // The title follows DisplayName unless the view sets or binds Title itself.
            if (rootModel is IHaveDisplayName && window.ReadLocalValue(Window.TitleProperty) == DependencyProperty.UnsetValue)
                window.SetBinding(Window.TitleProperty, new Binding(nameof(IHaveDisplayName.DisplayName)) { Source = rootModel, Mode = BindingMode.OneWay });

            if (settings != null)
                foreach (var pair in settings)
                    window.GetType().GetProperty(pair.Key)?.SetValue(window, pair.Value, null);

            Conduct(rootModel, window);
            return window;
        }

        /// <summary>The application's active window (or its shown main window), unless that is the window itself.</summary>
        protected virtual Window InferOwnerOf(Window window)
        {
            var application = Application.Current;
            if (application == null) return null;
            var active = application.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                ?? (application.MainWindow != null && PresentationSource.FromVisual(application.MainWindow) != null ? application.MainWindow : null);
            return active == window ? null : active;
        }

        static void Conduct(object model, Window window)
        {
            (model as IActivate)?.Activate();

            if (model is IGuardClose guard)
            {
                var closingConfirmed = false;
                window.Closing += (sender, e) =>
                {
                    if (e.Cancel) return;
                    if (closingConfirmed) { closingConfirmed = false; return; }
                    bool answered = false, pending = false;
                    guard.CanClose(canClose =>
                    {
                        answered = true;
                        if (!pending) { e.Cancel = !canClose; return; }
                        if (canClose) Execute.OnUIThread(() => { closingConfirmed = true; window.Close(); });
                    });
                    if (answered) return;
                    // No answer yet: cancel now and close again when the answer is true.
                    pending = true;
                    e.Cancel = true;
                };
            }

            if (model is IDeactivate deactivatable)
                window.Closed += (sender, e) => deactivatable.Deactivate(true);
        }
    }
}
