using System;
using System.Text;
using TelsaTra.Mp007.Enums;

namespace TelsaTra.Mp007.Events
{
    /// <summary>
    /// represents a transition sent over the spy channel.
    /// </summary>
    [Serializable]
    public class Mp007SpyTransitionEvent : Mp007SpyFrameEvent
    {
        /// <summary>
        /// initializes a new instance of <see cref="Mp007SpyTransitionEvent"/>.
        /// </summary>
        public Mp007SpyTransitionEvent()
        {
            // starts as Unknown so a transition whose name was never decoded still prints a
            // defined name.
            Name = EMp007TransitionName.Unknown;
        }

        /// <summary>
        /// initializes a new instance of <see cref="Mp007SpyTransitionEvent"/> with given spy event and timebase.
        /// </summary>
        /// <param name="spyEvent">the spy event.</param>
        /// <param name="timeBase">the timebase for the transition.</param>
        public Mp007SpyTransitionEvent(Mp007SpyFrameEvent spyEvent,Double timeBase) : this()
        {
            // chaining to this() sets Name to Unknown before the fields of the source frame event
            // are copied over.
            Header = spyEvent.Header;
            // copied into a new builder so the transition and the source event never share one
            // bits buffer.
            _bits = new StringBuilder(spyEvent.Bits);
            Sender = spyEvent.Sender;
            Type = spyEvent.Type;
            TimeBase = timeBase;
        }


        /// <summary>
        /// the name of the transition.
        /// </summary>
        public EMp007TransitionName Name { get; set; }

        /// <summary>
        /// the timebase the transition is based on.
        /// </summary>
        public Double TimeBase { get; set; }

        /// <summary>
        /// the timestamp of the sent transition
        /// </summary>
        public Int64 Date { get; set; }

        /// <summary>
        /// carried alongside Date but left out of the text summary below.
        /// </summary>
        public Int64 Duration { get; set; }

        /// <summary>
        /// returns a string that represents the current transition event.
        /// </summary>
        /// <returns>a string that represents the current transition event.</returns>
        public override String ToString()
        {
            // Duration is not printed, so two transitions differing only in duration give the same
            // log line.
            return String.Format("{0}[NAME:{1}][TIMEBASE:{2}][DATE:{3}]", base.ToString(), Name, TimeBase, Date);
        }
    }
}
