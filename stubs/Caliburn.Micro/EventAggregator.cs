// Stand-in for Caliburn.Micro 3, written for this project from its callers (not the real source).
// No WPF types here: publishing runs under Mono; PublishOnUIThread goes through Execute.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Caliburn.Micro
{
    /// <summary>Marker for subscribers.</summary>
    public interface IHandle { }

    public interface IHandle<TMessage> : IHandle
    {
        void Handle(TMessage message);
    }

    public interface IEventAggregator
    {
        void Subscribe(object subscriber);
        /// <param name="marshal">Runs the delivery, e.g. on the UI thread.</param>
        void Publish(object message, Action<Action> marshal);
    }

    /// <summary>
    /// Delivers each message to every live subscriber with an IHandle&lt;T&gt; whose T the message is
    /// assignable to. Subscribers are held weakly and dropped once collected.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        readonly List<Handler> handlers = new List<Handler>();

        public virtual void Subscribe(object subscriber)
        {
            if (subscriber == null) throw new ArgumentNullException(nameof(subscriber));
            lock (handlers)
            {
                if (handlers.Any(h => h.Matches(subscriber))) return;
                handlers.Add(new Handler(subscriber));
            }
        }

        public virtual void Publish(object message, Action<Action> marshal)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            if (marshal == null) throw new ArgumentNullException(nameof(marshal));
            Handler[] toNotify;
            lock (handlers) toNotify = handlers.ToArray();
            marshal(() =>
            {
                var messageType = message.GetType();
                var dead = toNotify.Where(h => !h.Handle(messageType, message)).ToList();
                if (dead.Count > 0)
                    lock (handlers) handlers.RemoveAll(dead.Contains);
            });
        }

        sealed class Handler
        {
            readonly WeakReference reference;
            readonly Dictionary<Type, MethodInfo> supported = new Dictionary<Type, MethodInfo>();

            public Handler(object subscriber)
            {
                reference = new WeakReference(subscriber);
                foreach (var i in subscriber.GetType().GetInterfaces())
                    if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IHandle<>))
                        supported[i.GetGenericArguments()[0]] = i.GetMethod("Handle");
            }

            public bool Matches(object instance) => ReferenceEquals(reference.Target, instance);

            /// <summary>Returns false when the subscriber has been collected.</summary>
            public bool Handle(Type messageType, object message)
            {
                var target = reference.Target;
                if (target == null) return false;
                foreach (var pair in supported)
                    if (pair.Key.IsAssignableFrom(messageType))
                        Reflect.Call(() => pair.Value.Invoke(target, new[] { message }));
                return true;
            }
        }
    }

    public static class EventAggregatorExtensions
    {
        /// <summary>Delivers synchronously on the application's UI thread (inline when there is no WPF Application).</summary>
        public static void PublishOnUIThread(this IEventAggregator eventAggregator, object message) =>
            eventAggregator.Publish(message, Execute.OnUIThread);
    }
}
