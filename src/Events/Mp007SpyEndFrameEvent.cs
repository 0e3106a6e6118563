namespace TelsaTra.Mp007.Events
{
    using System;
    using System.Text;
    using TelsaTra.Mp007.Enums;

    /// <summary>
    /// Mp007 Spy end frame event
    /// </summary>
    [Serializable]
    public class Mp007SpyStartEndFrameEvent : Mp007SpyEvent
    {
        #region Ctor

        /// <summary>
        /// Default ctor
        /// </summary>

        public Mp007SpyStartEndFrameEvent()
        {
            // Type starts as Unknown until a decoder or copy constructor sets it.
            Type = EMp007StartEndFrameType.Unknown;
        }

        /// <summary>
        /// Copy ctor
        /// </summary>
        /// <param name="spyEvent">Spy event to copy</param>
        public Mp007SpyStartEndFrameEvent(Mp007SpyEvent spyEvent)
            : this()
        {
            // Only Bits is copied; Type stays Unknown.
            _bits = new StringBuilder(spyEvent.Bits);
        }

        #endregion Ctor

        #region Property

        /// <summary>
        /// Designe le type de l'evenement
        /// </summary>
        /// <value>Type value.</value>
        public EMp007StartEndFrameType Type { get; set; }
        #endregion Property

        #region Methods

        /// <summary>
        /// Affichage
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            return $"{base.ToString()}[ENDFRAME EVENT:{Type}]";
        }

        #endregion Methods
    }

    /// <summary>
    /// End end frame event
    /// </summary>
    [Serializable]
    public class Mp007SpyEndEndFrameEvent : Mp007SpyStartEndFrameEvent
    {
        /// <summary>
        /// Default ctor
        /// </summary>
        public Mp007SpyEndEndFrameEvent()
        {
        }

        /// <summary>
        /// Copy ctor
        /// </summary>
        /// <param name="spyStartFollowedEvent">Spy event to copy</param>
        public Mp007SpyEndEndFrameEvent(Mp007SpyStartEndFrameEvent spyStartFollowedEvent)
            : this()
        {
            // Unlike the base copy constructor, this one also copies Type.
            Type = spyStartFollowedEvent.Type;
            _bits = new StringBuilder(spyStartFollowedEvent.Bits);
        }

        #region Methods

        /// <summary>
        /// Affichage
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            return base.ToString();
        }
        #endregion Methods
    }
}
