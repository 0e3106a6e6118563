/*
 * Serializable header record holding version, serial number, MD5, creation date and licenses,
 * either filled from file args or left empty.
 */
using System;
using System.Collections.Generic;
using TelsaTra.Mp007.Headers;

namespace TelsaTra.Mp007
{
    [Serializable]
    public class Mp007FileHeader : IMp007FileHeader
    {
        public Mp007FileHeader()
        {
        }

        /// <summary>
        /// SerialNumber takes the machine identifier; Licenses shares the args' enumerable rather
        /// than copying it.
        /// </summary>
        public Mp007FileHeader(IMp007FileArgs fileArgs)
        {
            FileVersion = fileArgs.FileVersion;
            SerialNumber = fileArgs.MachineIdentifier;
            CreationDate = fileArgs.CreationDate;
            Licenses = fileArgs.Licenses;
            Md5 = fileArgs.Md5;
        }

        public int FileVersion { get; set; }
        public string SerialNumber { get; set; }
        public string Md5 { get; set; }
        public string CreationDate { get; set; }
        public IEnumerable<string> Licenses { get; set; }
    }
}
