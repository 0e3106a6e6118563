namespace TelsaTra.Mp007.Enums
{
  /// <summary>
  /// Contactless frame type, read from 2 bits.
  /// </summary>
  public enum EMp007FrameType
  {
    Unknown = -1,
    AType,
    BType,
    Felica,
    Vicinity
  }
}
