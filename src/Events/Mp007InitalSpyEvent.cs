namespace TelsaTra.Mp007.Events
{
    /// <summary>
    /// Mp007SpyInitalEvent value for Mp007 event
    /// </summary>
    public class Mp007InitalSpyEvent : Mp007SpyEvent
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public Mp007InitalSpyEvent()
        {
        }
    }
}
