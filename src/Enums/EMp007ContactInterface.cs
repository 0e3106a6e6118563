namespace TelsaTra.Mp007.Enums
{
  /// <summary>
  /// Contact interface, read from 1 bit.
  /// </summary>
  public enum EMp007ContactInterface
  {
    Iso,
    Swp
  }
}
