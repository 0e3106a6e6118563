namespace TelsaTra.Mp007.Enums
{
  /// <summary>
  /// Kind of an ISO info frame, read from 3 bits.
  /// </summary>
  public enum EMp007IsoInfoFrame
  {
    ClockMeas,
    EtuWidth,
    VccClass,
    EtuDuration
  }
}
