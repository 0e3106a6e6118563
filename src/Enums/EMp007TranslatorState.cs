/*
 * Enumerates translator progress states, including completion and failure outcomes.
 */
namespace TelsaTra.Mp007.Enums
{
  public enum EMp007TranslatorState
  {
    /// <summary>
    /// Values are implicit, counting up from zero in declaration order.
    /// </summary>
    NotStarted,
    Started,
    StartFrameFound,
    FrameEventFound,
    EndStartFrameFound,
    EndFrameEventFound,
    Completed,
    InvalidFrame,
    NotEnoughSourceBits,
    DateRefreshFound,
    EndOfFileFound
  }
}
