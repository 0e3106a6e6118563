namespace TelsaTra.Mp007.Enums
{
  /// <summary>
  /// Header of a spy event, read from the contract's HeaderBitNumber bits.
  /// </summary>
  public enum EMp007Header
  {
    Unknown = -1,
    Contactless,
    Control,
    Contact
  }
}
