using System.Collections.Generic;

namespace TelsaTra.Mp007.Enums
{
    #region Extension

    /// <summary>
    /// Extensions of the contact interface
    /// </summary>
    public static class EMp007ContactInterfacesExtensions
    {
        //<value>Map between <see cref="EMp007ContactInterface"/> and its <see cref="string"/> designation.</value>
        private static readonly Dictionary<EMp007ContactInterface, string> _mapper = new Dictionary<EMp007ContactInterface, string>
                                                                            {
                                                                                {EMp007ContactInterface.Iso, "Iso"},
                                                                                {EMp007ContactInterface.Swp, "Swp"}
                                                                            };

        /// <summary>
        /// Get the designation of the contact interface
        /// </summary>
        public static string Name(this EMp007ContactInterface obj)
        {
            // Only Iso and Swp are in the map, so any other enum value makes the indexer throw
            // KeyNotFoundException.
            return _mapper[obj];
        }



    }


    #endregion Extension
}
