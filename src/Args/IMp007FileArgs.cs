using System.Collections.Generic;

namespace TelsaTra.Mp007
{
    /// <summary>
    /// Metadata of one capture file: the names of its outputs, the machine that made it and its
    /// licences.
    /// </summary>
    public interface IMp007FileArgs
    {
        int FileVersion { get; set; }

        string RawFileName { get; set; }

        string MpLogFileName { get; set; }

        IEnumerable<string> Licenses { get; set; }

        string MachineIdentifier { get; set; }

        string BoardIdentifier { get; set; }

        string ModuleIdentifier { get; set; }

        string CreationDate { get; set; }

        string Md5 { get; set; }
    }
}
