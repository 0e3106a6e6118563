/*
 * Builds a binary footer from the machine identifier, board identifier and licence strings in
 * FileArgs, plus an MD5 of the bytes being saved. The footer holds a tag, a version field and the
 * two identifiers, each zero-padded when shorter than 32 bytes. After 56 zero bytes come the
 * licences, each encrypted twice with MpAes: first with a key derived from both identifiers, then
 * with the hex MD5. The licence area is padded toward 192 bytes. FileArgs must be set on the
 * shared Instance before CreateNewFooter is called.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TelsaTra.Mp007.Args;
using MPModel.Tools;

namespace TelsaTra.Mp007.Tools
{
    public class KeepTheNewFooter
    {
        /// <summary>
        /// The reserved licence area, counted as six 32-byte slots.
        /// </summary>
        private const int LicenseFooterSize = 192;
        private const int HeaderSize = 128;
        private const int VersionFile = 1;
        private static KeepTheNewFooter _instance;
        private IMp007FileArgs _fileArgs;

        public static KeepTheNewFooter Instance
        {
            get { return _instance ?? (_instance = new KeepTheNewFooter()); }
        }

        public IMp007FileArgs FileArgs
        {
            get { return _fileArgs; }
            set { _fileArgs = value; }

        }
       /// <summary>
       /// Keep the new footer
       /// </summary>
        public byte[] CreateNewFooter(byte[] savedBytes)
        {
            var header = new List<byte>();
            // Magic tag
            header.AddRange(Encoding.ASCII.GetBytes("MPSE"));
            // File Footer Version
            header.AddRange(new List<byte>() { 73, 73, VersionFile, 0 });

            // 32 bytes Machine IDentifier
            var MachIdent = new byte[32];
            // The 32-byte array is replaced by the encoded identifier, so its length is the
            // identifier's length rather than 32.
            MachIdent = Encoding.ASCII.GetBytes(_fileArgs.MachineIdentifier);

            header.AddRange(MachIdent);

            // fill unused part with zeroes
            for (var i = 0; i < 32 - MachIdent.Count(); i++)
            {
                header.Add(0);
            }

            var boardServerIdent = new byte[32];
            boardServerIdent = Encoding.ASCII.GetBytes(_fileArgs.BoardIdentifier);

            header.AddRange(boardServerIdent);

            // fill unused part with zeroes
            for (var i = 0; i < 32 - boardServerIdent.Count(); i++)
            {
                header.Add(0);
            }


            // With the 8-byte tag and version and two 32-byte identifiers, these zeros bring the
            // fixed part to 128 bytes, which equals HeaderSize.
            for (var i = 0; i < 56; i++)
            {
                header.Add(0);
            }

            string savedMD5;

            using (var md5Hash = MD5.Create())
            {
                savedMD5 = GetMd5Hash(md5Hash, savedBytes);
            }
            // make key
            var namePC = _fileArgs.MachineIdentifier.Replace(".", string.Empty).Replace("M07", string.Empty);

            var b = Encoding.UTF8.GetBytes(namePC);
            var sN = b.Aggregate(string.Empty, (current, x) => current + x.ToString("x2"));

            // Throws ArgumentOutOfRangeException when the board identifier is shorter than 12
            // characters.
            var boardId = _fileArgs.BoardIdentifier.Substring(0, 12);
            

            var key = createKey(boardId, sN);
            // License
            foreach (var lic in _fileArgs.Licenses)
            {
                if (!string.IsNullOrEmpty(lic))
                {
                    var intermediate = MpAes.Encrypt(lic, key);
                    var code = MpAes.Encrypt(intermediate, savedMD5);
                    header.AddRange(Encoding.ASCII.GetBytes(code));
                }
                else
                {
                    // A null or empty licence keeps its place as 32 zero bytes.
                    for (var i = 0; i < 32; i++)
                    {
                        header.Add(0);
                    }
                }
            }

            // The padding assumes 32 bytes per licence, whatever the length of the encoded code.
            // With six or more licences this loop adds nothing.
            for (var i = 0; i < LicenseFooterSize - _fileArgs.Licenses.Count() * 32; i++)
            {
                header.Add(0);
            }
            return header.ToArray();

        }


        string GetMd5Hash(MD5 md5Hash, byte[] input)
        {

            // Hash the data.
            byte[] data = md5Hash.ComputeHash(input);

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            var sBuilder = new StringBuilder();
            for (var i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        private string createKey(string boardId, string serialNumberAscii)
        {
            if (string.IsNullOrEmpty(boardId) || string.IsNullOrEmpty(serialNumberAscii))
                return string.Empty;
            // Example: board "ABCDEFGHIJKL" and serial "4142" give the key "00ABCDEFGH00IJKL4142".
            // If either input is empty, the key is empty.
            return "00" + boardId.Substring(0, 8) + "00" + boardId.Substring(8, 4) + serialNumberAscii;
        }
    }
}
