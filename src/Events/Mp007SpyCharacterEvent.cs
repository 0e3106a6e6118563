using System;
using System.Text;
using TelsaTra.Mp007.Enums;

namespace TelsaTra.Mp007.Events
{
    /// <summary>
    /// Mp007 Spy Character event
    /// </summary>
    [Serializable]
    public class Mp007SpyCharacterEvent : Mp007SpyFrameEvent
    {
        /// <summary>
        /// Default ctor
        /// </summary>
        public Mp007SpyCharacterEvent()
        {
            // This general character event is the one the block indexes and dates; Duration is an
            // int here, unlike the long used by the contact character events.
            Character = 0;
            Parity = false;
        }

        /// <summary>
        /// Copy ctor 
        /// </summary>
        /// <param name="spyEvent">Spy event to copy</param>
        public Mp007SpyCharacterEvent(Mp007SpyFrameEvent spyEvent)
            : this()
        {
            // No null check is made, so spyEvent must not be null. StartDate and Duration are set
            // later by Mp007SpyEventBlock.
            Header = spyEvent.Header;
            _bits = new StringBuilder(spyEvent.Bits);

            Sender = spyEvent.Sender;
            Type = spyEvent.Type;
        }


        /// <summary>
        /// Character decoded 
        /// </summary>
        /// <value>Decoded character value.</value>
        public byte Character { get; set; }

        /// <summary>
        /// Flag pour le parity on a utilisé un bool pour des raisons d'optimisation
        /// </summary>
        /// <value>Parity value.</value>
        public bool Parity { get; set; }

        /// <summary>
        /// Duree du caractere
        /// </summary>
        /// <value>Duration value.</value>
        public int Duration { get; set; }

        /// <summary>
        /// Start date tagged event.
        /// </summary>
        /// <value>Date value.</value>
        public long StartDate { get; set; }

        /// <summary>
        /// Affichage
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Prints only the character and parity, not the dates.
            return $"{base.ToString()}[CHARACTER:{Character:X2}][PARITY:{Parity}]";
        }
    }
}
