// Stand-in for the host application's MPModel library: only the members this library calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MPModel.Tools
{
    /// <summary>
    /// Lock token handed out by the streams; disposing it releases nothing more.
    /// </summary>
    public class MpLockHelper : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// AES encryption of a text, with the AES key taken from the SHA-256 of the key string.
    /// CFB8 without padding keeps the cipher as long as the text; it is returned as hex.
    /// </summary>
    public static class MpAes
    {
        public static string Encrypt(string text, string key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                var cipher = aes.EncryptCfb(Encoding.UTF8.GetBytes(text), new byte[16], PaddingMode.None, 8);
                return Convert.ToHexString(cipher).ToLowerInvariant();
            }
        }
    }
}

namespace MPModel.Tools.Ini
{
    /// <summary>
    /// The host's settings; debug output is off until a caller sets the mode.
    /// </summary>
    public class MPManagerLiteIniFile
    {
        public static MPManagerLiteIniFile Instance { get; } = new MPManagerLiteIniFile();

        public int Mp007DebugMode { get; set; }

        public string AnalyzerDebugPath { get; set; }
    }
}

namespace MPModel.Tools.Enums
{
    public static class EnumHelper
    {
        /// <summary>
        /// Every defined value of TEnum, keyed by its numeric value.
        /// </summary>
        public static IDictionary<TKey, TEnum> ToDictionary<TKey, TEnum>() where TEnum : struct, Enum
        {
            return Enum.GetValues<TEnum>().Distinct()
                       .ToDictionary(value => (TKey)Convert.ChangeType(value, typeof(TKey)), value => value);
        }
    }
}

namespace MPModel.Exceptions
{
    public static class CErrorTools
    {
        public static void TraceError(Exception exception)
        {
            Trace.TraceError(exception.ToString());
        }
    }
}

namespace MPModel.Messages.Scope
{
    public enum EStreamingCaptureState
    {
        Stopped
    }

    public class StreamingCaptureMessage
    {
        public EStreamingCaptureState CaptureState { get; set; }
    }
}
