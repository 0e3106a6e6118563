namespace TelsaTra.Mp007.Enums
{
  /// <summary>
  /// Contactless bit rate, read from 3 bits.
  /// </summary>
  public enum EMp007BitRate
  {
    Unknown = -1
  }
}
