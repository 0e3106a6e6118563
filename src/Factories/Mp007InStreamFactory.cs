/*
 * Converts blocks of captured spy events into one flat byte stream of fixed-layout records.
 * Translate walks a block in order and routes each event to an encoder by its header (contactless
 * or contact), then by interface (ISO or SWP) or by frame type, and by transition versus
 * character. Each encoder returns the bytes to append, or null for nothing. Most records are two
 * code bytes followed by six timestamp bytes. Static flags carry ISO contact activity and the
 * first FC detection across calls and instances, so block order matters: a block ending in a
 * falling-EMD control event closes the contact sequence and clears part of that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelsaTra.Mp007.Enums;
using TelsaTra.Mp007.Events;
using TelsaTra.Mp007.Events.Contact;
using TelsaTra.Mp007.Tools;

namespace TelsaTra.Mp007.Factories
{
  /// <summary>
  /// Holds per-instance counters plus static state that every instance shares. Because the static
  /// fields are shared, two factories translating different captures at the same time would see
  /// each other's ISO and FC-detect flags.
  /// </summary>
  [Serializable]
  public class Mp007InStreamFactory
  {
    #region Static and Const

    /// <summary>
    /// Set to true by the first FcDetectOn or FcDetectOff record in the process and never cleared
    /// in this class. Until then, each FC-detect record is preceded by an extra fixed record.
    /// Callers who start a new capture must reset it themselves, or the extra record is not emitted
    /// again.
    /// </summary>
    public static bool FirstFcDetect = false;
    /// <summary>
    /// Becomes true once an ISO character has been encoded, and is cleared only when Translate sees
    /// a block ending in a falling-EMD event. It can therefore span several Translate calls.
    /// </summary>
    private static bool _eventContactFound = false;

    #endregion

    #region Fields

    /// <summary>
    /// Header of the most recent event with a header, overwritten on every such event.
    /// </summary>
    private EMp007Header _lastEventHeader = EMp007Header.Unknown;

    /// <summary>
    /// Running count of timed records appended, one per six-byte timestamp written. A character
    /// event adds two. It is not reset by Translate, so it accumulates over every block this
    /// instance handles.
    /// </summary>
    public int EventCount = 0;
    /// <summary>
    /// Timestamp for the closing record of a contact sequence. It is updated by every ISO
    /// transition (its Date) and every ISO character (its EndDate), so it holds whichever of those
    /// was processed last. It is zeroed after a falling-EMD block.
    /// </summary>
    private static long _lastIsoEventEndDate;

    #endregion

    #region Methods

    #region Public Methods

    /// <summary>
    /// Encodes one block and returns its bytes. Encoders that return null contribute nothing. The
    /// block must hold at least one event, because its last element is read by index after the
    /// loop. The trailing falling-EMD check runs after all events are encoded, so the closing
    /// record always comes last in the output.
    /// </summary>
    public List<byte> Translate(Mp007SpyEventBlock eventBlock)
    {
      // A fresh list per call; the closing record, if any, is appended after all per-event bytes.
      List<byte> data = new List<byte>();
      foreach (Mp007SpyEvent spyEvent in eventBlock)
      {
        // Passing the whole block lets contactless encoders read its FrameType and search it for
        // character events.
        List<byte> displayableEvents = GetDisplayableEvents(spyEvent, eventBlock);

          if (displayableEvents != null)
            data.AddRange(displayableEvents);
      }

      // If it's a falling emd, add the falling event
      if (eventBlock[eventBlock.Count - 1] is Mp007SpyControlEvent && eventBlock[eventBlock.Count - 1].Get<Mp007SpyControlEvent>().Type == EMp007ControlType.ControlFallingEmd)
      {
        // Contact card => add end char event
        if (_eventContactFound)
        {
          // The closing record reuses the code pair that ISO ClockOff emits, stamped with the last
          // ISO date seen rather than with the control event's own time.
          List<byte> fallingEmdData = new List<byte> { 25, 16 };
          // BitConverter yields the eight bytes of the long in platform byte order, and only the
          // first six are kept. On little-endian machines these are the low 48 bits. For example,
          // 0x0000_0102_0304_0506 becomes 06 05 04 03 02 01. The same truncation is used for every
          // timestamp in this class.
          byte[] fallingEmdTime = BitConverter.GetBytes(_lastIsoEventEndDate).Take(6).ToArray();
          fallingEmdData.AddRange(fallingEmdTime);
          EventCount++;

          data.AddRange(fallingEmdData);
        }

        // The reset happens on every falling-EMD block, even when no ISO character was seen, so
        // the next block starts a new contact sequence.
        _eventContactFound = false;
        _lastIsoEventEndDate = 0;
      }

      return data;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Events that carry a header go to the frame analyzer; every other event is treated as a
    /// start/end frame event.
    /// </summary>
    private List<byte> GetDisplayableEvents(Mp007SpyEvent spyEvent, Mp007SpyEventBlock eventBlock)
    {
      return spyEvent is Mp007SpyEventWithHeader
               ? AnalyzeFrameEvent(spyEvent.Get<Mp007SpyEventWithHeader>(), eventBlock)
               : AnalyzeStartEndFrameEvent(spyEvent.Get<Mp007SpyStartEndFrameEvent>());
    }

    /// <summary>
    /// Both StartAnalog and EndAnalog fall through to a null return, as does any other type.
    /// Start/end frame events therefore add no bytes to the stream.
    /// </summary>
    private List<byte> AnalyzeStartEndFrameEvent(Mp007SpyStartEndFrameEvent spyEvent)
    {
      switch (spyEvent.Get<Mp007SpyStartEndFrameEvent>().Type)
      {
        case EMp007StartEndFrameType.StartAnalog:
          break;

        case EMp007StartEndFrameType.EndAnalog:
          break;
      }

      return null;
    }

    /// <summary>
    /// Contactless and Contact headers are the only ones encoded; any other header yields null and
    /// is skipped by Translate.
    /// </summary>
    private List<byte> AnalyzeFrameEvent(Mp007SpyEventWithHeader spyEvent, Mp007SpyEventBlock eventBlock)
    {
      // The header is recorded before dispatch, including for headers that produce no output.
      _lastEventHeader = spyEvent.Header;
      switch (_lastEventHeader)
      {
        case EMp007Header.Contactless:
          return PerformsContactlessStartFrameEvents(spyEvent, eventBlock);
        case EMp007Header.Contact:
          return PerformsContactStartFrameEvents(spyEvent);
      }

      return null;
    }

    /// <summary>
    /// Performs contact event logs
    /// </summary>
    /// <returns>bytes for specified event</returns>
    private List<byte> PerformsContactStartFrameEvents(Mp007SpyEventWithHeader spyEvent)
    {
      // A contact-header event that is not a contact frame event produces nothing.
      var spyEventWithHeader = spyEvent as Mp007ContactSpyFrameEvent;
      if (spyEventWithHeader == null)
        return null;

      // Only the Iso interface takes the ISO branch; every other interface value is encoded as
      // SWP.
      return spyEventWithHeader.Interface == EMp007ContactInterface.Iso ? PerformIsoEvents(spyEvent.Get<Mp007ContactSpyFrameEvent>()) : PerformSwpEvents(spyEvent.Get<Mp007ContactSpyFrameEvent>());
    }

    private List<byte> PerformSwpEvents(Mp007ContactSpyFrameEvent spyEvent)
    {
      // Anything other than Transition is treated as a character event.
      return spyEvent.Type == EMp007FrameTypeEvent.Transition ? PerformSwpTransition(spyEvent.Get<Mp007SwpSpyTransitionEvent>()) : PerformSwpCharacter(spyEvent.Get<Mp007SwpSpyCharacterEvent>());
    }

    private List<byte> PerformIsoEvents(Mp007ContactSpyFrameEvent spyEvent)
    {
      // The original contact event is also passed on, because the TrameInfo case needs to test its
      // runtime type.
      return spyEvent.Type == EMp007FrameTypeEvent.Transition ? PerformIsoTransition(spyEvent.Get<Mp007IsoSpyTransitionEvent>(), spyEvent) : PerformIsoCharacter(spyEvent.Get<Mp007IsoSpyCharacterEvent>());
    }

    /// <summary>
    /// Emits 16 bytes: start code, 96, the six-byte StartDate, the character, end code, and the
    /// six-byte EndDate. The end record carries a single code byte, with no second byte before its
    /// timestamp. OutputOfLogics uses codes 12/124; every other sender uses 13/125. As in all
    /// character encoders here, the end code is the start code plus 112.
    /// </summary>
    private List<byte> PerformSwpCharacter(Mp007SwpSpyCharacterEvent spyEvent)
    {
      List<byte> retVal = new List<byte>();

      // Sender picks the code pair only; the layout is identical in both branches.
      if (spyEvent.Sender == EMp007EventSender.OutputOfLogics)
      {
        // Start
        retVal.Add(12);
        retVal.Add(96);

        // One timed record for the start, counted here; the end record below is counted
        // separately.
        byte[] startTime = BitConverter.GetBytes(spyEvent.StartDate).Take(6).ToArray();
        retVal.AddRange(startTime);
        EventCount++;

        // Add character
        retVal.Add(spyEvent.Character);

        // End
        retVal.Add(124);
        // Contact characters take their end time from EndDate, whereas contactless characters
        // compute StartDate + Duration.
        byte[] endTime = BitConverter.GetBytes(spyEvent.EndDate).Take(6).ToArray();
        retVal.AddRange(endTime);
        EventCount++;
      }
      else
      {
        // Start
        retVal.Add(13);
        retVal.Add(96);

        byte[] startTime = BitConverter.GetBytes(spyEvent.StartDate).Take(6).ToArray();
        retVal.AddRange(startTime);
        EventCount++;

        // Add character
        retVal.Add(spyEvent.Character);

        // End
        retVal.Add(125);
        byte[] endTime = BitConverter.GetBytes(spyEvent.EndDate).Take(6).ToArray();
        retVal.AddRange(endTime);
        EventCount++;
      }

      return retVal;
    }

    /// <summary>
    /// Same 16-byte layout as the SWP encoder, with codes 10/122 for OutputOfLogics and 11/123
    /// otherwise. It also marks the contact sequence as active, so that the next falling-EMD block
    /// appends a closing record.
    /// </summary>
    private List<byte> PerformIsoCharacter(Mp007IsoSpyCharacterEvent spyEvent)
    {
      // Only ISO characters set this flag; ISO transitions alone never cause a closing record.
      _eventContactFound = true;
      // Overwritten by each ISO character, so the closing record uses the end of the last one,
      // unless a later ISO transition replaces it.
      _lastIsoEventEndDate = spyEvent.EndDate;      
      
      List<byte> retVal = new List<byte>();

      if (spyEvent.Sender == EMp007EventSender.OutputOfLogics)
      {
        // Start
        retVal.Add(10);
        retVal.Add(96);

        byte[] startTime = BitConverter.GetBytes(spyEvent.StartDate).Take(6).ToArray();
        retVal.AddRange(startTime);
        EventCount++;

        // Add character
        retVal.Add(spyEvent.Character);

        // End

        retVal.Add(122);
        byte[] endTime = BitConverter.GetBytes(spyEvent.EndDate).Take(6).ToArray();
        retVal.AddRange(endTime);
        EventCount++;
      }
      else
      {
        // Start
        retVal.Add(11);
        retVal.Add(96);

        byte[] startTime = BitConverter.GetBytes(spyEvent.StartDate).Take(6).ToArray();
        retVal.AddRange(startTime);
        EventCount++;

        // Add character
        retVal.Add(spyEvent.Character);

        // End
        retVal.Add(123);
        byte[] endTime = BitConverter.GetBytes(spyEvent.EndDate).Take(6).ToArray();
        retVal.AddRange(endTime);
        EventCount++;
      }

      return retVal;
    }

    /// <summary>
    /// Each recognised name yields one 8-byte record: a code pair and the six-byte Date. Eof and
    /// Sof choose their first byte by sender; the LogicsS1/S2 cases use fixed pairs with 16 as the
    /// second byte. Any other name returns null.
    /// </summary>
    private List<byte> PerformSwpTransition(Mp007SwpSpyTransitionEvent mp007SwpSpyTransitionEvent)
    {
      switch (mp007SwpSpyTransitionEvent.Name)
      {
        // Eof uses 52 for OutputOfLogics and 53 otherwise, each followed by 144. Sof below uses
        // 48/49 in the same way.
        case EMp007SwpTransitionName.Eof:
          List<byte> data =  new List<byte>();

          if (mp007SwpSpyTransitionEvent.Sender == EMp007EventSender.OutputOfLogics)
          {
            data.Add(52);
            data.Add(144);
          }
          else
          {
            data.Add(53);
            data.Add(144);
          }

          // The Date is the only time written for SWP transitions; Duration is not used.
          byte[] startTime = BitConverter.GetBytes(mp007SwpSpyTransitionEvent.Date).Take(6).ToArray();
          data.AddRange(startTime);
          EventCount++;

          return data;

        case EMp007SwpTransitionName.Sof:
          List<byte> sofdata = new List<byte>();

          if (mp007SwpSpyTransitionEvent.Sender == EMp007EventSender.OutputOfLogics)
          {
            sofdata.Add(48);
            sofdata.Add(144);
          }
          else
          {
            sofdata.Add(49);
            sofdata.Add(144);
          }

          byte[] Starttime = BitConverter.GetBytes(mp007SwpSpyTransitionEvent.Date).Take(6).ToArray();
          sofdata.AddRange(Starttime);
          EventCount++;

          return sofdata;

        // On and Off pairs differ only in the first byte: S1 uses 32 on and 33 off, S2 uses 34 on
        // and 35 off.
        case EMp007SwpTransitionName.LogicsS1Off:
          List<byte> mp007LogicsS1DataOff = new List<byte> { 33, 16 };
          byte[] mp007LogicsS1TimeOff = BitConverter.GetBytes(mp007SwpSpyTransitionEvent.Date).Take(6).ToArray();
          mp007LogicsS1DataOff.AddRange(mp007LogicsS1TimeOff);
          EventCount++;

          return mp007LogicsS1DataOff;

        case EMp007SwpTransitionName.LogicsS1On:
          List<byte> mp007LogicsS1DataOn = new List<byte> { 32, 16 };
          byte[] mp007LogicsS1TimeOn = BitConverter.GetBytes(mp007SwpSpyTransitionEvent.Date).Take(6).ToArray();
          mp007LogicsS1DataOn.AddRange(mp007LogicsS1TimeOn);
          EventCount++;

          return mp007LogicsS1DataOn;

        case EMp007SwpTransitionName.LogicsS2Off:
          List<byte> mp007LogicsS2DataOff = new List<byte> { 35, 16 };
          byte[] mp007LogicsS2TimeOff = BitConverter.GetBytes(mp007SwpSpyTransitionEvent.Date).Take(6).ToArray();
          mp007LogicsS2DataOff.AddRange(mp007LogicsS2TimeOff);
          EventCount++;

          return mp007LogicsS2DataOff;

        case EMp007SwpTransitionName.LogicsS2On:
          List<byte> mp007LogicsS2DataOn = new List<byte> { 34, 16 };
          byte[] mp007LogicsS2TimeOn = BitConverter.GetBytes(mp007SwpSpyTransitionEvent.Date).Take(6).ToArray();
          mp007LogicsS2DataOn.AddRange(mp007LogicsS2TimeOn);
          EventCount++;

          return mp007LogicsS2DataOn;

        // Unlisted SWP transition names produce no bytes.
        default:
          return null;
      }
    }

    /// <summary>
    /// Encodes ISO contact transitions. Signal changes (clock, C7, power, reset, ATR) each give one
    /// 8-byte record at Date. TrameInfo frames encode a value split across two records, or a
    /// one-byte class value. StartChar, unmatched TrameInfo and unlisted names return null.
    /// </summary>
    private List<byte> PerformIsoTransition(Mp007IsoSpyTransitionEvent mp007IsoSpyTransitionEvent, Mp007ContactSpyFrameEvent spyEvent)
    {
      // Set before the switch, so every ISO transition moves the closing-record time, including
      // those that emit nothing.
      _lastIsoEventEndDate = mp007IsoSpyTransitionEvent.Date;
      
      switch (mp007IsoSpyTransitionEvent.Name)
      {
        // The value lives on the derived info-frame type of the original event, so the cast
        // targets spyEvent rather than the transition view.
        case EMp007IsoTransitionName.TrameInfo:
          // If the event is not an info frame, or if its FrameInfo is none of the three handled
          // kinds, control reaches the break and null is returned.
          Mp007IsoSpyTransitionInfoFrame spyEventBis = spyEvent as Mp007IsoSpyTransitionInfoFrame;
          if (spyEventBis != null)
          {
            // Emits two records that carry the low two bytes of Value / 1000, one nibble pair per
            // record, each tagged in its low nibble (2 for the first byte, 3 for the second).
            if (spyEventBis.FrameInfo == EMp007IsoInfoFrame.EtuDuration)
            {
              List<byte> retVal = new List<byte>();

              // The cast to uint happens before the division. Example: a Value of 372000 gives 372
              // = 0x0174, whose bytes are 74 01 00 00 on a little-endian machine.
              byte[] value = BitConverter.GetBytes((uint)spyEventBis.Value / 1000);
              // valOut1 is the low byte and valIn1 the next byte; any higher bytes of the quotient
              // are dropped.
              byte valOut1 = value.Count() >= 1 ? value[0] : (byte)0;
              byte valIn1 = value[1];

              // The first record is stamped at the start of the transition (Date - Duration); the
              // second, below, at its Date.
              byte[] pTime = BitConverter.GetBytes(mp007IsoSpyTransitionEvent.Date - mp007IsoSpyTransitionEvent.Duration).Take(6).ToArray();

              // The byte is split across the pair. Its high nibble becomes the low nibble of 0xE0
              // + n, and its low nibble moves into the high nibble of the first byte. For 0x74:
              // codeEvent = 0xE0 + 7 = 0xE7.
              byte codeEvent = (byte)(0xE0 + (valOut1 >> 4));
              // Shifting left by four produces an int, and the byte cast keeps its low eight bits.
              // For 0x74: (0x740 + 2) truncates to 0x42, so the record begins 42 E7.
              byte codeEventAndValue = (byte)((valOut1 << 4) + 2);

              retVal.Add(codeEventAndValue);
              retVal.Add(codeEvent);
              retVal.AddRange(pTime);
              EventCount++;

              // The second byte uses tag 3. For 0x01 this gives 0x13 followed by 0xE0.
              codeEvent = (byte)(0xE0 + (valIn1 >> 4));
              codeEventAndValue = (byte)((valIn1 << 4) + 3);

              retVal.Add(codeEventAndValue);
              retVal.Add(codeEvent);

              byte[] valueTime = BitConverter.GetBytes(mp007IsoSpyTransitionEvent.Date).Take(6).ToArray();
              retVal.AddRange(valueTime);
              EventCount++;

              return retVal;
            }
            // Uses the same nibble split as EtuDuration, but on Value itself without dividing by
            // 1000. The tags are 8 and 9, and both records carry the same Date timestamp.
            if (spyEventBis.FrameInfo == EMp007IsoInfoFrame.EtuWidth)
            {
              List<byte> retVal = new List<byte>();

              // Example: a Value of 0x0123 gives valOut1 0x23, encoded as 38 E2, and valIn1 0x01,
              // encoded as 19 E0.
              byte[] value = BitConverter.GetBytes((uint)spyEventBis.Value);
              byte valOut1 = value.Count() >= 1 ? value[0] : (byte)0;
              byte valIn1 = value[1];

              byte[] valueTime = BitConverter.GetBytes(mp007IsoSpyTransitionEvent.Date).Take(6).ToArray();
              byte codeEvent = (byte)(0xE0 + (valOut1 >> 4));
              byte codeEventAndValue = (byte)((valOut1 << 4) + 8);

              retVal.Add(codeEventAndValue);
              retVal.Add(codeEvent);
              retVal.AddRange(valueTime);
              EventCount++;

              codeEvent = (byte)(0xE0 + (valIn1 >> 4));
              codeEventAndValue = (byte)((valIn1 << 4) + 9);

              retVal.Add(codeEventAndValue);
              retVal.Add(codeEvent);
              retVal.AddRange(valueTime);
              EventCount++;

              return retVal;
            }
            // Emits a single record whose first byte is the value's low byte and whose second byte
            // is 48, stamped at Date - Duration.
            if (spyEventBis.FrameInfo == EMp007IsoInfoFrame.VccClass)
            {
              List<byte> retVal = new List<byte>();

              // Only value[0] is used: the low byte on little-endian machines. Larger values lose
              // their upper bytes.
              byte[] value = BitConverter.GetBytes((int)spyEventBis.Value);

              retVal.Add(value[0]);
              retVal.Add(48);

              byte[] valueTime = BitConverter.GetBytes(mp007IsoSpyTransitionEvent.Date - mp007IsoSpyTransitionEvent.Duration).Take(6).ToArray();
              retVal.AddRange(valueTime);
              EventCount++;

              return retVal;
            }
          }
          // Reached only by TrameInfo events that produced nothing; falls to the null return.
          break;

            // ClockOff's pair (25, 16) is the same pair Translate appends as the falling-EMD
            // closing record. The other signals use 24 for ClockOn, 31/30 for C7, 26/27 for power
            // and 28/29 for reset.
            case EMp007IsoTransitionName.ClockOff:
                {
                    List<byte> retVal = new List<byte> { 25, 16 };
                  byte[] time = BitConverter.GetBytes(mp007IsoSpyTransitionEvent.Date).Take(6).ToArray();
                  retVal.AddRange(time);
                  EventCount++;

                  return retVal;
                }

            case EMp007IsoTransitionName.ClockOn:
                {
                    List<byte> retVal = new List<byte> { 24, 16 };
                  byte[] time = BitConverter.GetBytes(mp007IsoSpyTransitionEvent.Date).Take(6).ToArray();
                  retVal.AddRange(time);
                  EventCount++;

                  return retVal;
                }

            case EMp007IsoTransitionName.C7Off:
                {
                    List<byte> retVal = new List<byte> { 31, 16 };
                  byte[] time = BitConverter.GetBytes(mp007IsoSpyTransitionEvent.Date).Take(6).ToArray();
                  retVal.AddRange(time);
                  EventCount++;

                  return retVal;
                }

            case EMp007IsoTransitionName.C7On:
                {
                    List<byte> retVal = new List<byte> { 30, 16 };
                  byte[] time = BitConverter.GetBytes(mp007IsoSpyTransitionEvent.Date).Take(6).ToArray();
                  retVal.AddRange(time);
                  EventCount++;

                  return retVal;
                }

            case EMp007IsoTransitionName.PowerOn:
                {
                    List<byte> retVal = new List<byte> { 26, 16 };
                  byte[] time = BitConverter.GetBytes(mp007IsoSpyTransitionEvent.Date).Take(6).ToArray();
                  retVal.AddRange(time);
                  EventCount++;

                  return retVal;
                }

            case EMp007IsoTransitionName.PowerOff:
                {
                    List<byte> retVal = new List<byte> { 27, 16 };
                  byte[] time = BitConverter.GetBytes(mp007IsoSpyTransitionEvent.Date).Take(6).ToArray();
                  retVal.AddRange(time);
                  EventCount++;

                  return retVal;
                }

            case EMp007IsoTransitionName.RstOn:
                {
                    List<byte> retVal = new List<byte> { 28, 16 };
                  byte[] time = BitConverter.GetBytes(mp007IsoSpyTransitionEvent.Date).Take(6).ToArray();
                  retVal.AddRange(time);
                  EventCount++;

                  return retVal;
                }

            case EMp007IsoTransitionName.RstOff:
                {
                    List<byte> retVal = new List<byte> { 29, 16 };
                  byte[] time = BitConverter.GetBytes(mp007IsoSpyTransitionEvent.Date).Take(6).ToArray();
                  retVal.AddRange(time);
                  EventCount++;

                  return retVal;
                }

            // StartChar produces no record here; the characters themselves are encoded by
            // PerformIsoCharacter.
            case EMp007IsoTransitionName.StartChar:
                break;

            // Unlike the other signals, ATR has only an "on" record, with code 36.
            case EMp007IsoTransitionName.AtrOn:
                {
                    List<byte> retVal = new List<byte> { 36, 16 };
                      byte[] time = BitConverter.GetBytes(mp007IsoSpyTransitionEvent.Date).Take(6).ToArray();
                      retVal.AddRange(time);
                      EventCount++;

                          return retVal;
                      }
      }

      // Shared exit for StartChar, unmatched TrameInfo and any unlisted transition name.
      return null;
    }

    /// <summary>
    /// Performs contactless start frame event logs
    /// </summary>
    private List<byte> PerformsContactlessStartFrameEvents(Mp007SpyEventWithHeader spyEvent, Mp007SpyEventBlock eventBlock)
    {
      // Only Transition and Character types are encoded; any other frame type yields null.
      switch (spyEvent.Get<Mp007SpyFrameEvent>().Type)
      {
        case EMp007FrameTypeEvent.Transition:
          return PerformsContactlessTransitionEvent(spyEvent.Get<Mp007SpyTransitionEvent>(), eventBlock);

        case EMp007FrameTypeEvent.Character:
          return PerformsContactlessCharacterEvent(spyEvent.Get<Mp007SpyCharacterEvent>(), eventBlock);
      }

      return null;
    }

    /// <summary>
    /// The frame type comes from the block, not from the event, so every character in a block is
    /// encoded with the same code family. Start codes are A 0/1, B 2/3, Felica 4/5 and Vicinity
    /// 6/7, the first of each pair for PcdToPicc. Each end code is its start code plus 112.
    /// </summary>
    private List<byte> PerformsContactlessCharacterEvent(Mp007SpyCharacterEvent spyEvent, Mp007SpyEventBlock eventBlock)
    {
      List<byte> retVal = new List<byte>();

      // A frame type not listed here leaves retVal empty. An empty list, not null, is returned,
      // which Translate appends as nothing.
      switch (eventBlock.FrameType)
      {
        case EMp007FrameType.AType:
          {
            if (spyEvent.Sender == EMp007EventSender.PcdToPicc)
            {
              // Start
              retVal.Add(0);
              retVal.Add(96);

                            byte[] startTime = BitConverter.GetBytes(spyEvent.StartDate).Take(6).ToArray();
                            retVal.AddRange(startTime);
                            EventCount++;

              // Add character
              retVal.Add(spyEvent.Character);

              // End
              retVal.Add(112);
                            // The end time is derived as StartDate + Duration. For example, a
                            // start of 1000 with a duration of 87 is stamped 1087.
                            byte[] endTime = BitConverter.GetBytes(spyEvent.StartDate + spyEvent.Duration).Take(6).ToArray();
                            retVal.AddRange(endTime);
                            EventCount++;
              
            }
            else
            {
              // Start
              retVal.Add(1);
              retVal.Add(96);

              byte[] startTime = BitConverter.GetBytes(spyEvent.StartDate).Take(6).ToArray();
                            retVal.AddRange(startTime);
              EventCount++;

              // Add caracter
              retVal.Add(spyEvent.Character);

              // End
              retVal.Add(113);
              byte[] endTime = BitConverter.GetBytes(spyEvent.StartDate + spyEvent.Duration).Take(6).ToArray();
                            retVal.AddRange(endTime);
                            EventCount++;
            }

            break;
          }

        case EMp007FrameType.BType:
          {
            if (spyEvent.Sender == EMp007EventSender.PcdToPicc)
            {
              // Start
              retVal.Add(2);
              retVal.Add(96);

              byte[] startTime = BitConverter.GetBytes(spyEvent.StartDate).Take(6).ToArray();
                            retVal.AddRange(startTime);
              EventCount++;

              // Add character
              retVal.Add(spyEvent.Character);

              // End
              retVal.Add(114);
              byte[] endTime = BitConverter.GetBytes(spyEvent.StartDate + spyEvent.Duration).Take(6).ToArray();
                            retVal.AddRange(endTime);
                            EventCount++;
            }
            else
            {
              // Start
              retVal.Add(3);
              retVal.Add(96);

              byte[] startTime = BitConverter.GetBytes(spyEvent.StartDate).Take(6).ToArray();
                            retVal.AddRange(startTime);
                            EventCount++;

              // Add caracter
              retVal.Add(spyEvent.Character);

              // End
              retVal.Add(115);
              byte[] endTime = BitConverter.GetBytes(spyEvent.StartDate + spyEvent.Duration).Take(6).ToArray();
                            retVal.AddRange(endTime);
                            EventCount++;
            }

            break;
          }

        case EMp007FrameType.Vicinity:
          {
            if (spyEvent.Sender == EMp007EventSender.PcdToPicc)
            {
              // Start
              retVal.Add(6);
              retVal.Add(96);

              byte[] startTime = BitConverter.GetBytes(spyEvent.StartDate).Take(6).ToArray();
                            retVal.AddRange(startTime);
                            EventCount++;


              // Add character
              retVal.Add(spyEvent.Character);

              // End
              retVal.Add(118);
              byte[] endTime = BitConverter.GetBytes(spyEvent.StartDate + spyEvent.Duration).Take(6).ToArray();
                            retVal.AddRange(endTime);
                            EventCount++;

            }
            else
            {
              // Start
              retVal.Add(7);
              retVal.Add(96);

              byte[] startTime = BitConverter.GetBytes(spyEvent.StartDate).Take(6).ToArray();
                            retVal.AddRange(startTime);
                            EventCount++;

              // Add caracter
              retVal.Add(spyEvent.Character);

              // End
              retVal.Add(119);
              byte[] endTime = BitConverter.GetBytes(spyEvent.StartDate + spyEvent.Duration).Take(6).ToArray();
                            retVal.AddRange(endTime);
                            EventCount++;
            }

            break;
          }

        case EMp007FrameType.Felica:
          {
            if (spyEvent.Sender == EMp007EventSender.PcdToPicc)
            {
              // Start
              retVal.Add(4);
              retVal.Add(96);

              byte[] startTime = BitConverter.GetBytes(spyEvent.StartDate).Take(6).ToArray();
                            retVal.AddRange(startTime);
                            EventCount++;

              // Add character
              retVal.Add(spyEvent.Character);

              // End
              retVal.Add(116);
              byte[] endTime = BitConverter.GetBytes(spyEvent.StartDate + spyEvent.Duration).Take(6).ToArray();
                            retVal.AddRange(endTime);
                            EventCount++;
            }
            else
            {
              // Start
              retVal.Add(5);
              retVal.Add(96);

              byte[] startTime = BitConverter.GetBytes(spyEvent.StartDate).Take(6).ToArray();
                            retVal.AddRange(startTime);
                            EventCount++;

              // Add character
              retVal.Add(spyEvent.Character);

              // End
              retVal.Add(117);
              byte[] endTime = BitConverter.GetBytes(spyEvent.StartDate + spyEvent.Duration).Take(6).ToArray();
                            retVal.AddRange(endTime);
                            EventCount++;
            }

            break;
          }
      }

      // A returned list holds either 16 bytes (two counted records) or none.
      return retVal;
    }

    /// <summary>
    /// Encodes contactless transitions. SOF and EOF produce records only for BType blocks.
    /// FC-detect, modulation, phase-change, FS-detect and trigger names each produce one 8-byte
    /// record, plus one extra record for the first FC detection. Frame and EMD markers produce
    /// nothing.
    /// </summary>
    private List<byte> PerformsContactlessTransitionEvent(Mp007SpyTransitionEvent spyEvent, Mp007SpyEventBlock eventBlock)
    {
      switch (spyEvent.Name)
      {
        case EMp007TransitionName.Sof:

          // A zero Duration is filled in from the block before encoding. This changes the event
          // object itself, so any later reader of the block sees the new value.
          if (spyEvent.Duration == 0)
          {
            Mp007SpyCharacterEvent firstCharacterEvent = null;
            // The loop ends holding the first character event that starts at or after the SOF
            // date, or null. A non-character element reassigns the variable to null via the cast,
            // and an earlier character is discarded explicitly.
            foreach (Mp007SpyEvent spyEventBlock in eventBlock)
            {
              firstCharacterEvent = spyEventBlock as Mp007SpyCharacterEvent;
              if (firstCharacterEvent != null)
              {
                // Example: an SOF at Date 1000, with characters starting at 900 and 1250, selects
                // the one at 1250 and sets Duration to 250.
                if (firstCharacterEvent.StartDate >= spyEvent.Date)
                  break;
                firstCharacterEvent = null;
              }
            }
            // Fix MP452-MP901 : "time out" en PCD Transition analyse
            if (firstCharacterEvent != null)
              spyEvent.Duration = (firstCharacterEvent.StartDate - spyEvent.Date) > 0 ? (firstCharacterEvent.StartDate - spyEvent.Date) : 0;
          }

          // Only the BType branch writes to this list. Any frame type outside the four listed
          // cases returns it empty.
          List<byte> sofdata = new List<byte>();

          switch (eventBlock.FrameType)
          {
            // A-type, Vicinity and Felica SOF events are dropped; only B-type emits SOF records.
            case EMp007FrameType.AType:
              {
                return null;
              }
            // Emits a start record at Date - Duration and an end record at Date. PcdToPicc uses 40
            // then 8, other senders 41 then 9, each followed by 144.
            case EMp007FrameType.BType:
              {
                if (spyEvent.Sender == EMp007EventSender.PcdToPicc)
                {
                  // Start
                  sofdata.Add(40);
                  sofdata.Add(144);

                  // With the example above (Date 1000, Duration 250), the start record is stamped
                  // 750 and the end record 1000.
                  byte[] startTime = BitConverter.GetBytes(spyEvent.Date - spyEvent.Duration).Take(6).ToArray();
                                    sofdata.AddRange(startTime);
                                    EventCount++;


                  // End
                  sofdata.Add(8);
                  sofdata.Add(144);

                  byte[] endTime = BitConverter.GetBytes(spyEvent.Date).Take(6).ToArray();
                                    sofdata.AddRange(endTime);
                                    EventCount++;
                }
                else
                {
                  // Start
                  sofdata.Add(41);
                  sofdata.Add(144);

                  byte[] startTime = BitConverter.GetBytes(spyEvent.Date - spyEvent.Duration).Take(6).ToArray();
                                    sofdata.AddRange(startTime);
                                    EventCount++;

                  // End
                  sofdata.Add(9);
                  sofdata.Add(144);


                  byte[] endTime = BitConverter.GetBytes(spyEvent.Date).Take(6).ToArray();
                                    sofdata.AddRange(endTime);
                                    EventCount++;
                }

                return sofdata;
              }
            case EMp007FrameType.Vicinity:
              {
                return null;
              }
            case EMp007FrameType.Felica:
              {
                return null;
              }
          }

          return sofdata;

        // EOF mirrors SOF: only B-type emits. The start record uses 4 or 5 followed by 96, and the
        // end record 12 or 13 followed by 144. The start is stamped Date - Duration, with Duration
        // used as stored since EOF does not derive it.
        case EMp007TransitionName.Eof:
          List<byte> eofdata = new List<byte>();

          switch (eventBlock.FrameType)
          {
            case EMp007FrameType.AType:
              {
                return null;
              }
            case EMp007FrameType.BType:
              {
                if (spyEvent.Sender == EMp007EventSender.PcdToPicc)
                {
                  // Start
                  eofdata.Add(4);
                  eofdata.Add(96);

                  // The start code bytes 4/96 and 5/96 are the same pairs as the Felica character
                  // start codes.
                  byte[] startTime = BitConverter.GetBytes(spyEvent.Date - spyEvent.Duration).Take(6).ToArray();
                                    eofdata.AddRange(startTime);
                                    EventCount++;

                  // End
                  eofdata.Add(12);
                  eofdata.Add(144);

                  byte[] endTime = BitConverter.GetBytes(spyEvent.Date).Take(6).ToArray();
                                    eofdata.AddRange(endTime);
                                    EventCount++;
                }
                else
                {
                  // Start
                  eofdata.Add(5);
                  eofdata.Add(96);

                  byte[] startTime = BitConverter.GetBytes(spyEvent.Date - spyEvent.Duration).Take(6).ToArray();
                                    eofdata.AddRange(startTime);
                                    EventCount++;

                  // End
                  eofdata.Add(13);
                  eofdata.Add(144);

                  byte[] endTime = BitConverter.GetBytes(spyEvent.Date).Take(6).ToArray();
                                    eofdata.AddRange(endTime);
                                    EventCount++;
                }

                return eofdata;
              }
            case EMp007FrameType.Vicinity:
              {
                return null;
              }
            case EMp007FrameType.Felica:
              {
                return null;
              }
          }

          // Reached only for frame types outside the four listed cases, returning an empty list.
          return eofdata;

        // Emits a record with pair 3, 16 at Date. The first FC detection in the process is
        // preceded by a record with pair 2, 16 and the fixed six bytes 5, 0, 0, 0, 0, 0 instead of
        // a timestamp.
        case EMp007TransitionName.FcDetectOn:
          List<byte> mp007FcDetectData = new List<byte>();

          if (!FirstFcDetect)
          {
            mp007FcDetectData.Add(2);
            mp007FcDetectData.Add(16);
            // The six bytes are written literally in place of a timestamp; EventCount still counts
            // this as a record.
            mp007FcDetectData.AddRange(new byte[6] { 5, 0, 0, 0, 0, 0 });

            EventCount++;
          }

          mp007FcDetectData.Add(3);
          mp007FcDetectData.Add(16);

          byte[] mp007FcDetectTime = BitConverter.GetBytes(spyEvent.Date).Take(6).ToArray();
          mp007FcDetectData.AddRange(mp007FcDetectTime);
          EventCount++;

          // Set after the record is built, so only the first FC-detect event sees the flag false.
          // It stays set for all instances until cleared from outside.
          FirstFcDetect = true;

          return mp007FcDetectData;

        // Off uses pair 2, 16, the same pair as the one-time prefix record, so a first detection
        // that is Off emits two records with identical code bytes.
        case EMp007TransitionName.FcDetectOff:
          List<byte> mp007FcDetectDataOff = new List<byte>();

          if (!FirstFcDetect)
          {
            mp007FcDetectDataOff.Add(2);
            mp007FcDetectDataOff.Add(16);
            mp007FcDetectDataOff.AddRange(new byte[6] { 5, 0, 0, 0, 0, 0 });
            EventCount++;
          }

          mp007FcDetectDataOff.Add(2);
          mp007FcDetectDataOff.Add(16);

          byte[] mp007FcDetectTimeOff = BitConverter.GetBytes(spyEvent.Date).Take(6).ToArray();
          mp007FcDetectDataOff.AddRange(mp007FcDetectTimeOff);
          EventCount++;

          FirstFcDetect = true;

          return mp007FcDetectDataOff;

        // Modulation codes depend on sender: PcdToPicc uses 10 on and 11 off, other senders 12 on
        // and 13 off. The second byte is always 16.
        case EMp007TransitionName.ModulationOn:
          List<byte> mp007ModulationData = new List<byte>();

          if (spyEvent.Sender == EMp007EventSender.PcdToPicc)
          {
            mp007ModulationData.Add(10);
          }
          else
          {
            mp007ModulationData.Add(12);
          }

          mp007ModulationData.Add(16);

          byte[] mp007ModulationTime = BitConverter.GetBytes(spyEvent.Date).Take(6).ToArray();
          mp007ModulationData.AddRange(mp007ModulationTime);
          EventCount++;

          return mp007ModulationData;

        case EMp007TransitionName.ModulationOff:
          List<byte> mp007ModulationDataOff = new List<byte>();

          if (spyEvent.Sender == EMp007EventSender.PcdToPicc)
          {
            mp007ModulationDataOff.Add(11);
          }
          else
          {
            mp007ModulationDataOff.Add(13);
          }

          mp007ModulationDataOff.Add(16);

          byte[] mp007ModulationTimeOff = BitConverter.GetBytes(spyEvent.Date).Take(6).ToArray();
          mp007ModulationDataOff.AddRange(mp007ModulationTimeOff);
          EventCount++;

          return mp007ModulationDataOff;

        // Phase change and FS detect use fixed pairs regardless of sender: 7/6 for phase change
        // on/off and 9/8 for FS detect on/off.
        case EMp007TransitionName.PhaseChangeOn:
          List<byte> mp007PhaseChangeData = new List<byte> { 7, 16 };
          byte[] mp007PhaseChangeTime = BitConverter.GetBytes(spyEvent.Date).Take(6).ToArray();
          mp007PhaseChangeData.AddRange(mp007PhaseChangeTime);
          EventCount++;

          return mp007PhaseChangeData;

        case EMp007TransitionName.PhaseChangeOff:
          List<byte> mp007PhaseChangeDataOff = new List<byte> { 6, 16 };
          byte[] mp007PhaseChangeTimeOff = BitConverter.GetBytes(spyEvent.Date).Take(6).ToArray();
          mp007PhaseChangeDataOff.AddRange(mp007PhaseChangeTimeOff);
          EventCount++;

          return mp007PhaseChangeDataOff;

        case EMp007TransitionName.FsDetectOn:
          List<byte> mp007FsDetectData = new List<byte> { 9, 16 };
          byte[] mp007FsDetectTime = BitConverter.GetBytes(spyEvent.Date).Take(6).ToArray();
          mp007FsDetectData.AddRange(mp007FsDetectTime);
          EventCount++;

          return mp007FsDetectData;

        case EMp007TransitionName.FsDetectOff:
          List<byte> mp007FsDetectDataOff = new List<byte> { 8, 16 };
          byte[] mp007FsDetectTimeOff = BitConverter.GetBytes(spyEvent.Date).Take(6).ToArray();
          mp007FsDetectDataOff.AddRange(mp007FsDetectTimeOff);
          EventCount++;

          return mp007FsDetectDataOff;

        // Trigger records use 160 as the second byte, 1 for on and 0 for off.
        case EMp007TransitionName.TriggerOn:
          List<byte> mp007TriggerData = new List<byte> { 1, 160 };
          byte[] mp007TriggerTime = BitConverter.GetBytes(spyEvent.Date).Take(6).ToArray();
          mp007TriggerData.AddRange(mp007TriggerTime);
          EventCount++;

          return mp007TriggerData;

        case EMp007TransitionName.TriggerOff:
          List<byte> mp007TriggerDataOff = new List<byte> { 0, 160 };
          // The off record is stamped 5000 units after Date. For example, a Date of 20000 is
          // written as 25000.
          byte[] mp007TriggerTimeOff = BitConverter.GetBytes(spyEvent.Date + 5000).Take(6).ToArray();
                    mp007TriggerDataOff.AddRange(mp007TriggerTimeOff);
                    EventCount++;

                    return mp007TriggerDataOff;

        // These markers are recognised but emit nothing, as does any unlisted name.
        case EMp007TransitionName.StartFrame:
        case EMp007TransitionName.StartEndFrame:
        case EMp007TransitionName.StartEmd:
        case EMp007TransitionName.EndEmd:
            break;
      }

      // Shared null exit; Translate skips null results.
      return null;
    }

    #endregion

    #endregion
  }
}
