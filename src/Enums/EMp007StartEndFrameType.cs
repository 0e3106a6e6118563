namespace TelsaTra.Mp007.Enums
{
  /// <summary>
  /// Kind of an end-frame event, read from 3 bits; the analog kinds are not in the stream.
  /// </summary>
  public enum EMp007StartEndFrameType
  {
    Unknown = -1,
    ATypeCollision,
    AverageEgt,
    SofDuration,
    EofDuration,
    FirstCharDate,
    LastCharDate,
    EndEndFrame,
    FrameTypeAndBitRate,
    StartAnalog,
    EndAnalog
  }
}
