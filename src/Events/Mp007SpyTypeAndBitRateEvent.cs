using System;
using System.Text;
using TelsaTra.Mp007.Enums;

namespace TelsaTra.Mp007.Events
{
    /// <summary>
    /// represents the bit rate and the frame type of the spy channel.
    /// </summary>
    [Serializable]
    public class Mp007SpyTypeAndBitRateEvent : Mp007SpyStartEndFrameEvent
    {
        /// <summary>
        /// initializes a new instance of <see cref="Mp007SpyTypeAndBitRateEvent"/>.
        /// </summary>
        public Mp007SpyTypeAndBitRateEvent()
        {
        }

        /// <summary>
        /// initializes a new instance of <see cref="Mp007SpyTypeAndBitRateEvent"/> with given spy start event.
        /// </summary>
        /// <param name="spyStartFollowedEvent">the spy start followed event.</param>
        public Mp007SpyTypeAndBitRateEvent(Mp007SpyStartEndFrameEvent spyStartFollowedEvent)
        {
            // FrameType and BitRate are not set here; they keep their enum defaults until assigned
            // by the caller.
            Type = spyStartFollowedEvent.Type;
            // a separate builder keeps this event's bits independent of the start event it was
            // built from.
            _bits = new StringBuilder(spyStartFollowedEvent.Bits);
        }

        /// <summary>
        /// gets or sets the frame type of the spy channel.
        /// </summary>
        public EMp007FrameType FrameType { get; set; }

        /// <summary>
        /// gets or sets the bit rate of the spy channel.
        /// </summary>
        public EMp007BitRate BitRate { get; set; }

        /// <summary>
        /// returns a string that represents the current type and bit rate event.
        /// </summary>
        /// <returns>a string that represents the current type and bit rate event.</returns>
        public override string ToString()
        {
            // the enum values print by name, or as a number if a value has no defined name.
            return String.Format("{0}[FRAMETYPE:{1}][BITRATE:{2}]", base.ToString(), FrameType, BitRate);
        }
    }
}
