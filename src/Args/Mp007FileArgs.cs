using System;
using System.Collections.Generic;

namespace TelsaTra.Mp007.Args
{
    /// <summary>
    /// Holds the metadata of one capture file. No property is checked or given a default, so
    /// strings and Licenses stay null and FileVersion stays 0 until a caller sets them.
    /// </summary>
    public class Mp007FileArgs : IMp007FileArgs
    {
        #region Property

        /// <summary>
        /// Version
        /// </summary>
        public int FileVersion { get; set; }


        /// <summary>
        /// Nom du fichier Raw
        /// </summary>
        public string RawFileName { get; set; }

        /// <summary>
        /// Nom du fichier MpLog
        /// </summary>
        public string MpLogFileName { get; set; }

        /// <summary>
        /// Liste des licences
        /// </summary>
        public IEnumerable<string> Licenses { get; set; }

        /// <summary>
        /// Machine Identifier
        /// </summary>
        public string MachineIdentifier { get; set; }

        /// <summary>
        /// Board Identifier
        /// </summary>
        public string BoardIdentifier { get; set; }

        /// <summary>
        /// Module Identifier
        /// </summary>
        public string ModuleIdentifier { get; set; }

        /// <summary>
        /// CreationDate
        /// </summary>
        public string CreationDate { get; set; }

        /// <summary>
        /// Md5
        /// </summary>
        public string Md5 { get; set; }

        #endregion Property
    }
}
