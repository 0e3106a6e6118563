namespace TelsaTra.Mp007.Enums
{
  /// <summary>
  /// Direction of a frame event, read from 1 bit; code 0 is the first direction of each interface.
  /// </summary>
  public enum EMp007EventSender
  {
    Unknown = -1,
    PcdToPicc = 0,
    OutputOfLogics = 0
  }
}
