/*
 * Adds a generic Get that casts a spy event to a derived type, throwing InvalidCastException on a
 * mismatch.
 */
using TelsaTra.Mp007.Events;

namespace TelsaTra.Mp007.Tools
{
    public static class Mp007SpyEventExtensions
    {
        public static T Get<T>(this Mp007SpyEvent obj) where T :Mp007SpyEvent
        {
            return (T) obj;
        }
    }
}
