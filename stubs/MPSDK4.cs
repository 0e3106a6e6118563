// Stand-in for the device SDK's MPSDK4 library: only the members this library calls.
using System;
using System.Collections.Generic;

namespace MPSDK4.Enums
{
    public enum EmpDevice
    {
        EmpMp007
    }
}

namespace MPSDK4.DataObjects
{
    using MPSDK4.Enums;

    /// <summary>
    /// One datagram of spy bytes received from a device.
    /// </summary>
    public class MpSpyData
    {
        public EmpDevice Sender { get; set; }

        public byte[] Data { get; set; }
    }
}

namespace MPSDK4.Tools
{
    /// <summary>
    /// Publishes a message to the current subscribers of its type, in order, on the caller's thread.
    /// </summary>
    public static class MpEventAggregator
    {
        private static readonly object Locker = new object();
        private static readonly Dictionary<Type, List<Delegate>> Subscribers = new Dictionary<Type, List<Delegate>>();

        public static IDisposable Subscribe<T>(Action<T> action)
        {
            lock (Locker)
            {
                if (!Subscribers.TryGetValue(typeof(T), out var actions))
                    Subscribers[typeof(T)] = actions = new List<Delegate>();
                actions.Add(action);
            }
            return new Subscription(() =>
            {
                lock (Locker)
                    Subscribers[typeof(T)].Remove(action);
            });
        }

        public static void Publish<T>(T message)
        {
            Delegate[] actions;
            lock (Locker)
            {
                if (!Subscribers.TryGetValue(typeof(T), out var list))
                    return;
                actions = list.ToArray();
            }
            foreach (Action<T> action in actions)
                action(message);
        }

        private sealed class Subscription : IDisposable
        {
            private Action _unsubscribe;

            public Subscription(Action unsubscribe)
            {
                _unsubscribe = unsubscribe;
            }

            public void Dispose()
            {
                _unsubscribe?.Invoke();
                _unsubscribe = null;
            }
        }
    }
}
