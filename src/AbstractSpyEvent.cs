using System;

namespace TelsaTra.Mp007
{
    /// <summary>
    /// Class for Mp007 event
    /// </summary>
    [Serializable]
    public abstract class AbstractSpyEvent
    {
        /// <summary>
        /// Ctor
        /// </summary>
        protected AbstractSpyEvent()
        {
        }
    }
}
