// Stand-in for Caliburn.Micro 3, written for this project from its callers (not the real source).
// No WPF types here: screens and their activation run under Mono without PresentationFramework.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Caliburn.Micro
{
    public interface IHaveDisplayName { string DisplayName { get; set; } }

    public interface IActivate
    {
        bool IsActive { get; }
        void Activate();
    }

    public interface IDeactivate { void Deactivate(bool close); }

    /// <summary>Asked before a screen (or the window showing it) closes; call back false to cancel.</summary>
    public interface IGuardClose { void CanClose(Action<bool> callback); }

    public interface IChild { object Parent { get; set; } }

    public interface IViewAware
    {
        void AttachView(object view, object context = null);
        object GetView(object context = null);
    }

    /// <summary>Remembers the views bound to a model (attached by ViewModelBinder).</summary>
    public class ViewAware : PropertyChangedBase, IViewAware
    {
        static readonly object DefaultContext = new object();

        protected Dictionary<object, object> Views { get; } = new Dictionary<object, object>();

        public virtual void AttachView(object view, object context = null)
        {
            Views[context ?? DefaultContext] = view;
            OnViewAttached(view, context);
        }

        public virtual object GetView(object context = null) =>
            Views.TryGetValue(context ?? DefaultContext, out var view) ? view : null;

        protected virtual void OnViewAttached(object view, object context) { }

        /// <summary>Called once the view has loaded (the first Loaded after each bind).</summary>
        protected virtual void OnViewLoaded(object view) { }

        internal void RaiseViewLoaded(object view) => OnViewLoaded(view);
    }

    public class Screen : ViewAware, IHaveDisplayName, IActivate, IDeactivate, IGuardClose, IChild
    {
        string displayName;
        bool isActive, isInitialized;
        object parent;

        public Screen() { displayName = GetType().FullName; }

        public virtual string DisplayName { get => displayName; set { displayName = value; NotifyOfPropertyChange(nameof(DisplayName)); } }

        public bool IsActive { get => isActive; private set { isActive = value; NotifyOfPropertyChange(nameof(IsActive)); } }

        public bool IsInitialized { get => isInitialized; private set { isInitialized = value; NotifyOfPropertyChange(nameof(IsInitialized)); } }

        /// <summary>The conductor of this screen (set by Conductor.ActivateItem).</summary>
        public virtual object Parent { get => parent; set { parent = value; NotifyOfPropertyChange(nameof(Parent)); } }

        void IActivate.Activate()
        {
            if (IsActive) return;
            if (!IsInitialized)
            {
                IsInitialized = true;
                OnInitialize();
            }
            IsActive = true;
            OnActivate();
        }

        void IDeactivate.Deactivate(bool close)
        {
            if (!IsActive && !(IsInitialized && close)) return;
            IsActive = false;
            OnDeactivate(close);
            if (close) Views.Clear();
        }

        /// <summary>Called on the first activation only.</summary>
        protected virtual void OnInitialize() { }

        protected virtual void OnActivate() { }

        protected virtual void OnDeactivate(bool close) { }

        public virtual void CanClose(Action<bool> callback) => callback(true);

        /// <summary>
        /// Closes this screen: through its conductor when it has one, otherwise by calling Close on
        /// its view (the window), after setting DialogResult when one is given.
        /// </summary>
        public virtual void TryClose(bool? dialogResult = null)
        {
            if (Parent is IConductor conductor)
            {
                conductor.DeactivateItem(this, true);
                return;
            }
            foreach (var view in Views.Values.ToList())
            {
                var close = view.GetType().GetMethod("Close", Type.EmptyTypes);
                if (close == null) continue;
                if (dialogResult != null)
                    view.GetType().GetProperty("DialogResult")?.SetValue(view, dialogResult, null);
                Reflect.Call(() => close.Invoke(view, null));
                return;
            }
        }
    }

    static class Reflect
    {
        /// <summary>Runs a reflection call, rethrowing the target's own exception instead of TargetInvocationException.</summary>
        public static object Call(Func<object> call)
        {
            try { return call(); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
