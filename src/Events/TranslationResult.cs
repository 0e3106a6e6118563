using System;
using TelsaTra.Mp007.Enums;

namespace TelsaTra.Mp007.Events
{
    /// <summary>
    /// a container for the results of the translation of a special event.
    /// </summary>
    internal class TranslationResult
    {
        /// <summary>
        /// the translated representation of the special event.
        /// </summary>
        internal Object Translation { get; set; }

        /// <summary>
        /// specifies if there is still more information to be translated about the special event.
        /// </summary>
        internal Boolean ShouldContinue { get; set; }
    }
}
