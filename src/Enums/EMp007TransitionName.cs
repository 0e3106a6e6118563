namespace TelsaTra.Mp007.Enums
{
  /// <summary>
  /// Name of a contactless transition, read from 8 bits.
  /// </summary>
  public enum EMp007TransitionName
  {
    Unknown = -1,
    StartEmd,
    StartEndFrame,
    EofVicinity,
    EndEmd,
    FcDetectOn,
    StartFrame,
    Sof,
    Eof,
    FcDetectOff,
    ModulationOn,
    ModulationOff,
    PhaseChangeOn,
    PhaseChangeOff,
    FsDetectOn,
    FsDetectOff,
    TriggerOn,
    TriggerOff,
    Rfu
  }
}
