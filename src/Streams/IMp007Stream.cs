using System;
using System.Linq;
using MPModel.Tools;

namespace TelsaTra.Mp007.Streams
{
  /// <summary>
  /// Abstraction for Mp2Streams
  /// </summary>
  public interface IMp007Stream
  {
    /// <summary>
    /// Locks the stream. Physical lock (e.g. File) will be acquired on first lock. Redundant locks only return
    /// a token.
    /// </summary>
    MpLockHelper LockHelper { get; }

    /// <summary>
    /// Serializes an object. All nested objects and arrays are serialized recursivly. Only use primitive data types
    /// (int, double, string, etc.)
    /// </summary>
    /// <typeparam name="T">Type of the object.</typeparam>
    /// <param name="obj">Object that will be serialized.</param>
    void Serialize<T>(T obj);

    /// <summary>
    /// Deserializes an object from the wrapped stream.
    /// </summary>
    /// <returns>Deserialized Object.</returns>
    T Deserialize<T>();

    /// <summary>
    /// Gets /Sets the position of the stream.
    /// </summary>
    long Position { get; set; }

    /// <summary>
    /// Gets the length of the stream.
    /// </summary>
    long Length { get; }
  }
}
