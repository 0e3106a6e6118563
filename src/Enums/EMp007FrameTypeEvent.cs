namespace TelsaTra.Mp007.Enums
{
  /// <summary>
  /// Kind of a frame event, read from 1 bit.
  /// </summary>
  public enum EMp007FrameTypeEvent
  {
    Unknown = -1,
    Character,
    Transition
  }
}
