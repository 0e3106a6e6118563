using System;
using System.Text;
using TelsaTra.Mp007.Enums;

namespace TelsaTra.Mp007.Events
{
    /// <summary>
    /// represents the timing of an transition.
    /// </summary>
    [Serializable]
    public class Mp007SpyTimingEvent : Mp007SpyStartEndFrameEvent
    {
        /// <summary>
        /// initializes a new instance of <see cref="Mp007SpyTimingEvent"/>.
        /// </summary>
        public Mp007SpyTimingEvent()
        {
        }

        /// <summary>
        /// initializes a new instance of <see cref="Mp007SpyTimingEvent"/> with a start frame event and a timebase.
        /// </summary>
        /// <param name="spyStartFollowedEvent">the start frame event.</param>
        /// <param name="timeBase">the timebase for the timing.</param>
        public Mp007SpyTimingEvent(Mp007SpyStartEndFrameEvent spyStartFollowedEvent, Double timeBase)
        {
            // the base constructor runs implicitly here, so only the type and bits of the start
            // event are carried over; any other state of that event is not copied.
            Type = spyStartFollowedEvent.Type;
            // a new builder is created so later appends to this event's bits do not change the
            // source event's bits.
            _bits = new StringBuilder(spyStartFollowedEvent.Bits);
            TimeBase = timeBase;
        }

        /// <summary>
        /// gets or sets the timebase the timing is based on.
        /// </summary>
        public Double TimeBase { get; set; }

        /// <summary>
        /// contains the absolute value of the timing.
        /// </summary>
        public Int64 TimingValue { get; set; }

        /// <summary>
        /// gets or sets the sign of the timing value.
        /// </summary>
        public EMp007SignedValueType Sign { get; set; }

        /// <summary>
        /// returns a string that represents the current timing event.
        /// </summary>
        /// <returns>a string that represents the current timing event.</returns>
        public override String ToString()
        {
            // the base summary comes first so the timing fields are appended after the shared
            // frame fields; Sign is printed separately because TimingValue holds only the absolute
            // value.
            return String.Format("{0}[TIMEBASE:{1}][SIGN:{2}][TIMINGVALUE:{3}]", base.ToString(), TimeBase, Sign,
                TimingValue);
        }
    }
}
