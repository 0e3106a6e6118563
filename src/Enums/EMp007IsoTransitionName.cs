namespace TelsaTra.Mp007.Enums
{
  /// <summary>
  /// Name of an ISO contact transition, read from 4 bits.
  /// </summary>
  public enum EMp007IsoTransitionName
  {
    Unknown = -1,
    TrameInfo,
    ClockOff,
    ClockOn,
    C7Off,
    C7On,
    PowerOn,
    PowerOff,
    RstOn,
    RstOff,
    StartChar,
    AtrOn
  }
}
