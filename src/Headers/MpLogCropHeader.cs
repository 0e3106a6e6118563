/*
 * Serializable IMp007FileHeader that holds only a settable file version.
 */
using System;

namespace TelsaTra.Mp007.Headers
{
    [Serializable]
    public class MpLogCropHeader : IMp007FileHeader
    {
        public MpLogCropHeader()
        {
        }

        public int FileVersion { get; set; }
    }
}
