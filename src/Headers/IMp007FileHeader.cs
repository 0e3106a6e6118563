using System;

namespace TelsaTra.Mp007.Headers
{
  /// <summary>
  /// Interface for IMp007FileHeader implementations.
  /// </summary>
  public interface IMp007FileHeader
  {
    /// <summary>
    /// Version of the MP2 file format.
    /// </summary>
    int FileVersion { get; set; }

  }
}
