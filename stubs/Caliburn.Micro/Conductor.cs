// Stand-in for Caliburn.Micro 3, written for this project from its callers (not the real source).
// No WPF types here: conductors run under Mono without PresentationFramework.
using System;

namespace Caliburn.Micro
{
    public interface IConductor
    {
        void ActivateItem(object item);
        void DeactivateItem(object item, bool close);
    }

    /// <summary>A screen with one active child screen at a time.</summary>
    public class Conductor<T> : Screen, IConductor where T : class
    {
        T activeItem;

        /// <summary>The active child; setting it activates it (see ActivateItem).</summary>
        public T ActiveItem { get => activeItem; set => ActivateItem(value); }

        /// <summary>
        /// Asks the current item whether it can close; if so, deactivates (closes) it, makes the new
        /// item a child of this conductor, and activates it when this conductor is active.
        /// </summary>
        public virtual void ActivateItem(T item)
        {
            if (item != null && item.Equals(activeItem))
            {
                if (IsActive) (item as IActivate)?.Activate();
                return;
            }
            GuardClose(activeItem, canClose => { if (canClose) ChangeActiveItem(item, true); });
        }

        /// <summary>Deactivates the item when it is the active one, leaving no active item.</summary>
        public virtual void DeactivateItem(T item, bool close)
        {
            if (item == null || !item.Equals(activeItem)) return;
            GuardClose(activeItem, canClose => { if (canClose) ChangeActiveItem(null, close); });
        }

        /// <summary>Asks the active item.</summary>
        public override void CanClose(Action<bool> callback) => GuardClose(activeItem, callback);

        protected override void OnActivate() => (activeItem as IActivate)?.Activate();

        protected override void OnDeactivate(bool close) => (activeItem as IDeactivate)?.Deactivate(close);

        protected virtual void ChangeActiveItem(T newItem, bool closePrevious)
        {
            (activeItem as IDeactivate)?.Deactivate(closePrevious);
            if (newItem is IChild child && child.Parent != this)
                child.Parent = this;
            if (IsActive)
                (newItem as IActivate)?.Activate();
            activeItem = newItem;
            NotifyOfPropertyChange(nameof(ActiveItem));
        }

        static void GuardClose(T item, Action<bool> callback)
        {
            if (item is IGuardClose guard) guard.CanClose(callback);
            else callback(true);
        }

        void IConductor.ActivateItem(object item) => ActivateItem((T)item);

        void IConductor.DeactivateItem(object item, bool close) => DeactivateItem(item as T, close);
    }
}
