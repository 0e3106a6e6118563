namespace TelsaTra.Mp007.Enums
{
  /// <summary>
  /// Sign of a timing value, read from 1 bit.
  /// </summary>
  public enum EMp007SignedValueType
  {
    Positive
  }
}
