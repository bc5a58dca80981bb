// Stand-in for Caliburn.Micro 3, written for this project from its callers (not the real source).
// No WPF types here: this loads under Mono without PresentationFramework.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Caliburn.Micro
{
    /// <summary>INotifyPropertyChanged base. Events are raised on the calling thread (WPF bindings marshal scalar changes themselves).</summary>
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>When false, no change notifications are raised.</summary>
        public bool IsNotifying { get; set; } = true;

        /// <summary>Raises a change notification for every property.</summary>
        public void Refresh() => NotifyOfPropertyChange(string.Empty);

        public virtual void NotifyOfPropertyChange([CallerMemberName] string propertyName = null)
        {
            if (IsNotifying)
                OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        public void NotifyOfPropertyChange<TProperty>(Expression<Func<TProperty>> property)
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            if (!(body is MemberExpression member))
                throw new ArgumentException("Expected a property access such as () => Name.", nameof(property));
            NotifyOfPropertyChange(member.Member.Name);
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs e) => PropertyChanged?.Invoke(this, e);
    }
}
