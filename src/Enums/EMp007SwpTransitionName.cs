namespace TelsaTra.Mp007.Enums
{
  /// <summary>
  /// Name of an SWP contact transition, read from 4 bits.
  /// </summary>
  public enum EMp007SwpTransitionName
  {
    Unknown = -1,
    Sof,
    Eof,
    SwpTick,
    LogicsS1On,
    LogicsS1Off,
    LogicsS2On,
    LogicsS2Off
  }
}
