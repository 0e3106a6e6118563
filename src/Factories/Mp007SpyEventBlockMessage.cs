/*
 * Carries one cloned spy event block from Mp007SpyEventFactory to its subscribers.
 */
using TelsaTra.Mp007.Events;

namespace TelsaTra.Mp007.Factories
{
    public class Mp007SpyEventBlockMessage
    {
        public Mp007SpyEventBlock SpyEventBlock { get; set; }
    }
}
