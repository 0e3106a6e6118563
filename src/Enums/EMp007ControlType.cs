namespace TelsaTra.Mp007.Enums
{
  /// <summary>
  /// Type of a control event, read from 4 bits.
  /// </summary>
  public enum EMp007ControlType
  {
    Unknown = -1,
    EndOfFile,
    DateRefresh,
    ControlFallingEmd
  }
}
