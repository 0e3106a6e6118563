namespace TelsaTra.Mp007.Events
{
    using System;
    using System.Text;
    using TelsaTra.Mp007.Enums;

    /// <summary>
    /// Mp007 Spy Control Event
    /// </summary>
    [Serializable]
    public class Mp007SpyControlEvent : Mp007SpyEventWithHeader
    {
        #region Ctor

        /// <summary>
        /// Default ctor
        /// </summary>

        public Mp007SpyControlEvent()
        {
            // The Header set here is redundant, because the base constructor already sets it to
            // Unknown.
            Header = EMp007Header.Unknown;
            Type = EMp007ControlType.Unknown;
        }

        /// <summary>
        /// Copy ctor
        /// </summary>
        /// <param name="spyEvent">Spy event to copy</param>
        public Mp007SpyControlEvent(Mp007SpyEventWithHeader spyEvent)
            : this()
        {
            // No null check is made, so spyEvent must not be null. Type is not copied and stays
            // Unknown.
            _bits = new StringBuilder(spyEvent.Bits);
            Header = spyEvent.Header;
        }

        #endregion Ctor

        #region Property

        /// <summary>
        /// Designe le type de l'evenement
        /// </summary>
        /// <value>Type value.</value>
        public EMp007ControlType Type { get; set; }
        #endregion Property

        #region Methods

        /// <summary>
        /// Affichage
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            return $"{base.ToString()}[TYPE:{Type}]";
        }

        #endregion Methods
    }
}
