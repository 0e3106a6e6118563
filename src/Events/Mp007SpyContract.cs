using TelsaTra.Mp007.Enums;
using System;

namespace TelsaTra.Mp007.Events
{
    /// <summary>
    /// Contrat Mp007Spy
    /// </summary>
    [Serializable]
    public class Mp007SpyContract : AbstractSpyContract
    {
        #region Enum

        ///<summary>Default Header bit number value</summary>
        private const int DefaultHeaderBitsNumberValue = 2;

        ///<summary>Default Dating bit number value</summary>
        private const int DefaultDatingBitsNumberValue = 40;

        /// <summary>
        /// Default bit width of a relative date field.
        /// </summary>
        private const int DefaultRealtiveDatingBitsNumberValue = 20;
        /// <summary>
        /// Default bit width of a duration field.
        /// </summary>
        private const int DefaultDurationDatingBitsNumberValue = 14;

        ///<summary>Default Time Base value</summary>
        private const double DefaultTimeBaseValue = 1;

        #endregion Enum

        #region Ctor
        /// <summary>
        /// Ctor Mp007SpyContract
        /// </summary>
        public Mp007SpyContract()
        {
            // Each field starts from its constant and can be overwritten afterwards through its
            // setter.
            HeaderBitNumber = DefaultHeaderBitsNumberValue;
            AbsoluteDatingBitNumber = DefaultDatingBitsNumberValue;
            RelativeDatingBitNumber = DefaultRealtiveDatingBitsNumberValue;
            DurationDatingBitNumber = DefaultDurationDatingBitsNumberValue;
            // A time base of 1 leaves counted values unscaled.
            TimeBase = DefaultTimeBaseValue;
        }
        #endregion Ctor

        #region Property

        /// <summary>
        /// Duree du HEADER
        /// </summary>
        /// <value>Header bit number value.</value>
        public int HeaderBitNumber { get; set; }

        /// <summary>
        /// Duree de la dating (date absolue)
        /// </summary>
        /// <value>Dating bit number value.</value>
        public int AbsoluteDatingBitNumber { get; set; }

        /// <summary>
        ///  Duree de la dating (date relative)
        /// </summary>
        /// <value>Realtive dating bit number value.</value>
        public int RelativeDatingBitNumber { get; set; }

        /// <summary>
        ///  Duree de la dating (duree)
        /// </summary>
        /// <value>Duration dating bit number value.</value>
        public int DurationDatingBitNumber { get; set; }

        /// <summary>
        /// TimeBase de comptage
        /// </summary>
        /// <value>TimeBase value.</value>
        public double TimeBase { get; set; }

        #endregion Property

        #region Overidding
        /// <summary>
        /// Affichage
        /// </summary>
        /// <returns>string</returns>
        public override String ToString()
        {
            // The relative and duration widths are not printed.
            return $"[MP007SPYCONTRACT][HEADERBITSNUMBER:{HeaderBitNumber}][DATINGBITSNUMBER:{AbsoluteDatingBitNumber}][TIMEBASE:{TimeBase}]";
        }

        #endregion Overidding
    }
}
