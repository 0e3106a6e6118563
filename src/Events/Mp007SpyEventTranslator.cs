/*
 * Decodes a packed, most-significant-bit-first stream of spy records into Mp007SpyEvent objects,
 * at most one event per Translate call. Feed supplies the byte list and DefineContract the field
 * widths and time base. Translate reads each field through TranslateCurrent, which tracks a byte
 * position and a bit offset, and builds the event by wrapping it in ever more specific event types
 * as the header, sender, type and name are decoded. A state field carries context between calls:
 * it chooses whether the next record is read as a header-based event or as an end-frame record,
 * and it remembers SWP and ISO reference dates used to date later characters. When the data runs
 * short the call returns null and the next call rewinds to where that record began; otherwise the
 * whole bytes consumed are removed from the front of the list.
 */
using System;
using System.Collections.Generic;
using TelsaTra.Mp007.Enums;
using TelsaTra.Mp007.Events.Contact;
using TelsaTra.Mp007.Tools;

namespace TelsaTra.Mp007.Events
{
    /// <summary>
    /// Each decoding step replaces _spyEvent with a more specific event built from the current one,
    /// and later steps fetch the typed view they need through Get&lt;...&gt;, so the steps must run
    /// in the order Translate and its helpers call them.
    /// </summary>
    public class Mp007SpyEventTranslator
    {
        #region Properties

        /// <summary>
        /// Returns the list given to Feed itself, so after a Translate call it holds only the bytes
        /// not yet consumed, or null after an invalid frame.
        /// </summary>
        public List<byte> Bytes
        {
            get { return _bytes; }
        }

        /// <summary>
        /// Read after Translate returns null to tell a shortfall (NotEnoughSourceBits) apart from a
        /// record that decoded to no event.
        /// </summary>
        public EMp007TranslatorState State
        {
            get { return _translatorState; }
        }

        #endregion

        #region FIELDS

        /// <summary>
        /// Source bits, read from index 0 upward; Translate trims the consumed bytes from its front
        /// after each call that does not run short, or drops the whole list on an invalid frame.
        /// </summary>
        private List<byte> _bytes;
        /// <summary>
        /// Number of bits, 0 to 7, already consumed in the byte at _positioninByteList; bits are
        /// taken from the most significant end, and this offset survives between calls because a
        /// record can end mid-byte.
        /// </summary>
        private int _indexInCurrentByte;
        /// <summary>
        /// Supplies the header width, the absolute, relative and duration date widths and the time
        /// base; it must be set through DefineContract before the first Translate call, because the
        /// header read uses it.
        /// </summary>
        private Mp007SpyContract _spyContract;
        /// <summary>
        /// Event being built by the current Translate call; each call starts a new one.
        /// </summary>
        private Mp007SpyEvent _spyEvent;
        /// <summary>
        /// Index of the byte being read; it is 0 at the start of each call because every call that
        /// returns ends with InitTranslator, and it grows as TranslateCurrent crosses byte
        /// boundaries.
        /// </summary>
        private int _positioninByteList;
        private EMp007TranslatorState _translatorState;
        /// <summary>
        /// Snapshot of state and read position taken at the start of each Translate call, restored
        /// by the next call when this one ran short, so the whole record is decoded again from its
        /// first bit.
        /// </summary>
        private EMp007TranslatorState _oldTranslatorState;
        private int _oldIndexInCurrentByte;
        private int _oldPositionInByteList;
        /// <summary>
        /// Date of the last SWP Sof transition; SWP character end dates are this value plus the
        /// character's relative duration.
        /// </summary>
        private long _lastSwpAbsoluteDate;
        /// <summary>
        /// Start date for the next SWP character: set to the Sof date, then moved to each
        /// character's end date so consecutive characters sit back to back.
        /// </summary>
        private long _previousSwpCharStartDate;
        /// <summary>
        /// Date of the last ISO StartChar transition, used as the start date of the next ISO
        /// character.
        /// </summary>
        private long _lastIsoStartCharDate;

        #endregion

        #region public methods

        /// <summary>
        /// Forces EndOfFileFound; since Translate neither resets that state nor decodes in it,
        /// every later call returns null without consuming bits.
        /// </summary>
        public void CommunicationLost()
        {
            _translatorState = EMp007TranslatorState.EndOfFileFound;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Resets only the byte position; the bit offset is kept so the next read starts inside the
        /// first remaining byte.
        /// </summary>
        private void InitTranslator()
        {
            _positioninByteList = 0;
        }

        /// <summary>
        /// Drops the whole bytes already read and leaves the partly read byte at the front:
        /// position 3 with offset 5 removes three bytes, and the next read starts at bit 5 of what
        /// is now index 0. Position 0 removes nothing.
        /// </summary>
        private void RemoveTreatedBytes(List<byte> bytes)
        {
            if (_positioninByteList > 1)
            {
                bytes.RemoveRange(0, _positioninByteList);
                return;
            }
            if (_positioninByteList == 1)
            {
                bytes.RemoveAt(0);
            }
        }

        /// <summary>
        /// Empties the list and drops the reference, so Feed must supply a new list before the next
        /// read.
        /// </summary>
        private void RemoveAllBytes()
        {
            _bytes.Clear();
            _bytes = null;
        }

        #region Translation Process

        /// <summary>
        /// Counts the bits left unused in the last byte after a field of size bits starting at
        /// startIndex. For size 16 at index 3, 19 % 8 = 3 bits fall in the last byte, so 5 trailing
        /// bits are shifted off; a field ending exactly on a byte boundary gives 8, which is mapped
        /// to 0.
        /// </summary>
        private int GetRightBitsPadding(int size, int startIndex)
        {
            var leftbits = (size + startIndex) % 8;
            var padding = 8 - leftbits;
            if (padding == 8)
            {
                padding = 0;
            }
            return padding;
        }

        /// <summary>
        /// Bits from the current offset to the next byte boundary: offset 3 gives 5, and offset 0
        /// gives 0 because the reader is already aligned.
        /// </summary>
        private int GetBitComplement()
        {
            if (_indexInCurrentByte == 0)
            {
                return 0;
            }
            return 8 - _indexInCurrentByte;
        }

        /// <summary>
        /// Reads the next size bits, most significant first, advances the position and appends the
        /// bits as a binary string to the event being built. On a shortfall it returns Translation
        /// -1 with ShouldContinue false, sets NotEnoughSourceBits and consumes nothing. A field
        /// that fits in the current byte yields an int; a field that straddles bytes goes through
        /// GetTranslationValue and yields an int, or a long above 32 bits.
        /// </summary>
        private TranslationResult TranslateCurrent(int size)
        {
            var longRead = (size > 32);
            var result = new TranslationResult
                             {
                                 ShouldContinue = true,
                                 Translation = -1
                             };

            //no more bits to be extracted
            if ((((_bytes.Count - _positioninByteList)*8) - _indexInCurrentByte) < size)
            {
                // Available bits are the remaining bytes times 8 minus the consumed offset: with 3
                // bytes, position 1 and offset 5, 16 - 5 = 11 bits remain, so a 12-bit read stops
                // here.
                result.ShouldContinue = false;
                _translatorState = EMp007TranslatorState.NotEnoughSourceBits;
                return result;
            }

            // The field lies within one byte: the left shift drops the consumed high bits (the
            // byte cast discards the overflow) and the right shift keeps the top size bits. For
            // 0b10110110 at offset 2 with size 3, the shift gives 0b11011000 and then 0b110, which
            // is 6.
            if (_indexInCurrentByte + size <= 8)
            {
                var tmpByte = (byte) (_bytes[_positioninByteList] << _indexInCurrentByte);
                result.Translation = (tmpByte >> (8 - size));
            }
            else
            {
                // The field crosses into following bytes, so it is assembled from several bytes.
                result.Translation = GetTranslationValue(size);
            }

            // Advance by the whole bytes crossed and keep the remainder as the new offset: offset
            // 6 plus 5 bits moves one byte on and leaves offset 3.
            _positioninByteList += (_indexInCurrentByte + size)/8;
            _indexInCurrentByte = (_indexInCurrentByte + size)%8;

            var stringBits = String.Empty;
            // The value is written in binary and left-padded with zeros to exactly size
            // characters, so a 3-bit value of 1 is recorded as 001. The unboxing casts must match
            // the boxed type, which is long only for reads above 32 bits.
            if (longRead)
            {
                stringBits =
                    Convert.ToString((long) result.Translation, 2).
                        PadLeft(size, '0').Substring(0, size);
            }
            else
            {
                stringBits =
                    Convert.ToString((int) result.Translation, 2).
                        PadLeft(size, '0').Substring(0, size);
            }
            _spyEvent.AddBits(stringBits);
            return result;
        }

        /// <summary>
        /// Builds a field that spans several bytes: it copies the bytes touched, masks off the bits
        /// already consumed in the first one, reads them as one big-endian integer and shifts off
        /// the trailing bits that belong to the next field.
        /// </summary>
        private object GetTranslationValue(int size)
        {
            var longread = size > 32;
            var bytesToUse = 4;
            if (longread)
            {
                bytesToUse = 8;
            }

            // Bytes touched by the field: offset 3 and size 16 cover 19 bits, and Ceiling(19 /
            // 8.0) gives 3.
            var nbWorkingBytes = (int) Math.Ceiling(((_indexInCurrentByte + size)/8.0));
            var array = _bytes.GetRange(_positioninByteList, nbWorkingBytes).ToArray();

            // Shifting left and then right through byte casts clears the top offset bits, which
            // earlier fields already used; 0b11110000 at offset 2 becomes 0b00110000.
            array[0] = (byte) (array[0] << _indexInCurrentByte);
            array[0] = (byte) (array[0] >> _indexInCurrentByte);

            var rightPadding = GetRightBitsPadding(size, _indexInCurrentByte);
            object value = ReverseBytes(array, nbWorkingBytes, bytesToUse);

            // The boxed result is turned back into an int or long through its string form so it
            // can be shifted; in the 3-byte example the masked 24-bit value is shifted right by 5,
            // leaving the 16 field bits.
            if (longread)
            {
                value = (long.Parse(value.ToString()) >> rightPadding);
            }
            else
            {
                value = (int.Parse(value.ToString()) >> rightPadding);
            }

            return value;
        }

        /// <summary>
        /// Turns the working bytes into one integer with the first byte most significant. A single
        /// byte is returned as it is; otherwise the bytes are written in reverse order into a
        /// zeroed buffer of 4 or 8 bytes, whose unused tail stays zero.
        /// </summary>
        private object ReverseBytes(byte[] array, int nbWorkingBytes, int packetSizeInBytes)
        {
            object value;
            if (nbWorkingBytes > 1)
            {
                //bytes are inverted
                var invertedArray = new byte[packetSizeInBytes];
                // For bytes {A, B, C} the buffer becomes {C, B, A, 0}.
                for (var i = array.Length - 1; i >= 0; i--)
                {
                    invertedArray[array.Length - i - 1] = array[i];
                }
                // BitConverter reads in the host's byte order; on a little-endian host the
                // reversed buffer puts A highest, so {C, B, A, 0} reads as A * 65536 + B * 256 +
                // C.
                value = packetSizeInBytes > 4 ? BitConverter.ToInt64(invertedArray, 0) : BitConverter.ToInt32(invertedArray, 0);
            }
            else
            {
                // Reached only when one byte is involved; GetTranslationValue passes two or more,
                // since it is called only for fields that cross a byte boundary.
                value = array[0];
            }
            return value;
        }

        #endregion

        #region Translation Steps

        /// <summary>
        /// Reads the header, whose width comes from the contract, and wraps the bare event in a
        /// header event that TranslateEvent switches on.
        /// </summary>
        private bool TranslateHeader()
        {
            //translate header
            var result = TranslateCurrent(_spyContract.HeaderBitNumber);

            if (!result.ShouldContinue)
            {
                return result.ShouldContinue;
            }

            // Translation is boxed, so it is parsed from its string form before the enum cast;
            // later steps use the same pattern.
            var header = (EMp007Header) int.Parse(result.Translation.ToString());
            _spyEvent = new Mp007SpyEventWithHeader(_spyEvent) {Header = header};
            return result.ShouldContinue;
        }

        /// <summary>
        /// Chooses the record layout from the header: contactless, control or contact. Any other
        /// header value returns false and leaves the state unchanged, so Translate returns null
        /// while the header bits stay consumed.
        /// </summary>
        private bool TranslateEvent()
        {
            var shouldContinue = false;
            switch (_spyEvent.Get<Mp007SpyEventWithHeader>().Header)
            {
                case EMp007Header.Contactless:
                    _spyEvent = new Mp007SpyFrameEvent(_spyEvent.Get<Mp007SpyEventWithHeader>());
                    shouldContinue = TranslateContactLessEvent();
                    break;
                case EMp007Header.Control:
                    _spyEvent = new Mp007SpyControlEvent(_spyEvent.Get<Mp007SpyEventWithHeader>());
                    shouldContinue = TranslateControlEvent();
                    break;
                case EMp007Header.Contact:
                    _spyEvent = new Mp007ContactSpyFrameEvent(_spyEvent.Get<Mp007SpyEventWithHeader>());
                    shouldContinue = TranslateContactEvent();
                    break;
            }
            return shouldContinue;
        }

        #region Control

        /// <summary>
        /// A control record is a 4-bit type followed by a part that depends on that type.
        /// </summary>
        private bool TranslateControlEvent()
        {
            var translateControlEvent = TranslateControlType();
            if (translateControlEvent)
            {
                translateControlEvent = TranslateControlEventComplement();
            }
            return translateControlEvent;
        }

        private bool TranslateControlType()
        {
            //translate control event type
            var controlTypeResult = TranslateCurrent(4);
            if (controlTypeResult.ShouldContinue)
            {
                _spyEvent.Get<Mp007SpyControlEvent>().Type = (EMp007ControlType) int.Parse(controlTypeResult.Translation.ToString());
            }
            return controlTypeResult.ShouldContinue;
        }

        #endregion

        #region Contactless

        private bool TranslateContactlessSender()
        {
            //translate sender
            var result = TranslateCurrent(1);
            _spyEvent.Get<Mp007SpyFrameEvent>().Sender = (EMp007EventSender) int.Parse(result.Translation.ToString());
            return result.ShouldContinue;
        }

        #endregion

        #region Contact

        private bool TranslateContactInterface()
        {
            //translate interface
            var result = TranslateCurrent(1);
            _spyEvent.Get<Mp007ContactSpyFrameEvent>().Interface = (EMp007ContactInterface) int.Parse(result.Translation.ToString());
            return result.ShouldContinue;
        }

        private bool TranslateContactSender()
        {
            //translate sender
            var result = TranslateCurrent(1);
            _spyEvent.Get<Mp007SpyFrameEvent>().Sender = (EMp007EventSender) int.Parse(result.Translation.ToString());
            return result.ShouldContinue;
        }

        #endregion

        /// <summary>
        /// Only EndOfFile can return true, and only when its padding checks out. DateRefresh sets
        /// DateRefreshFound yet returns false, so Translate yields null for it, drops the bytes
        /// read and resets to NotStarted on the next call. Other control types return false with
        /// the state unchanged.
        /// </summary>
        private bool TranslateControlEventComplement()
        {
            var isFinished = false;
            switch (_spyEvent.Get<Mp007SpyControlEvent>().Type)
            {
                case EMp007ControlType.EndOfFile:
                    isFinished = TranslateControlEndOfFileEvent();
                    if (isFinished)
                    {
                        _translatorState = EMp007TranslatorState.EndOfFileFound;
                    }
                    break;
                case EMp007ControlType.DateRefresh:
                    _translatorState = EMp007TranslatorState.DateRefreshFound;
                    break;
            }
            return isFinished;
        }

        /// <summary>
        /// translate an EoF which can be...
        /// </summary>
        private bool TranslateControlEndOfFileEvent()
        {
            // An end-of-file record is padded to the next byte boundary; at offset 0 there is no
            // padding and it succeeds at once.
            var nbBitsToComplete = GetBitComplement();
            if (nbBitsToComplete == 0)
            {
                return true;
            }

            var result = TranslateCurrent(nbBitsToComplete);
            if (result.ShouldContinue)
            {
                // The padding bits must all read zero; with offset 5 the 3 remaining bits must be
                // 0, otherwise false is returned and the state stays as it was.
                result.ShouldContinue = (int.Parse(result.Translation.ToString()) == 0);
            }
            return result.ShouldContinue;
        }

        /// <summary>
        /// One bit selects Character or Transition for contactless frames;
        /// TranslateContactFrameEventType below reads the same bit for contact frames.
        /// </summary>
        private bool TranslateContactlessFrameEventType()
        {
            //translate event type
            var eventResult = TranslateCurrent(1);
            _spyEvent.Get<Mp007SpyFrameEvent>().Type =
                (EMp007FrameTypeEvent) int.Parse(eventResult.Translation.ToString());
            return eventResult.ShouldContinue;
        }

        private bool TranslateContactFrameEventType()
        {
            //translate event type
            var eventResult = TranslateCurrent(1);
            _spyEvent.Get<Mp007SpyFrameEvent>().Type =
                (EMp007FrameTypeEvent)int.Parse(eventResult.Translation.ToString());
            return eventResult.ShouldContinue;
        }


        /// <summary>
        /// A character is an 8-bit value plus a parity bit; a transition is an 8-bit name followed
        /// by a date chosen by that name. Any other type value returns false.
        /// </summary>
        private bool TranslateContactlessEventName()
        {
            var shouldContinue = false;
            switch (_spyEvent.Get<Mp007SpyFrameEvent>().Type)
            {
                case EMp007FrameTypeEvent.Character:
                    //translate character
                    _translatorState = EMp007TranslatorState.FrameEventFound;
                    shouldContinue = TranslateContactlessCharacter();
                    if (shouldContinue)
                    {
                        shouldContinue = TranslateContactlessParity();
                    }
                    if (shouldContinue)
                    {
                        _translatorState = EMp007TranslatorState.FrameEventFound;
                    }
                    break;
                case EMp007FrameTypeEvent.Transition:
                    shouldContinue = TranslateContactlessTransition();
                    if (shouldContinue)
                    {
                        shouldContinue = TranslateContactlessTransitionDate();
                    }
                    break;
            }

            return shouldContinue;
        }

        /// <summary>
        /// Contact frames split on both the frame type and the interface bit. ISO characters carry
        /// parity and a relative date and end the record with Completed; SWP characters have no
        /// parity bit and set FrameEventFound. Transitions record reference dates for later
        /// characters.
        /// </summary>
        private bool TranslateContactEventName()
        {
            var shouldContinue = false;
            switch (_spyEvent.Get<Mp007ContactSpyFrameEvent>().Type)
            {
                case EMp007FrameTypeEvent.Character:
                    var contactInterface = _spyEvent.Get<Mp007ContactSpyFrameEvent>().Interface;
                    switch(contactInterface)
                    {
                        // ISO character layout: 8 data bits, 1 parity bit, then a relative
                        // duration of RelativeDatingBitNumber bits.
                        case EMp007ContactInterface.Iso:
                            shouldContinue = TranslateIsoCharacter();
                            if (shouldContinue)
                            {
                                shouldContinue = TranslateContactParity();
                            }
                            if (shouldContinue)
                            {
                                shouldContinue = TranslateIsoCharacterDate();
                            }
                            if (shouldContinue)
                            {
                                _translatorState = EMp007TranslatorState.Completed;
                            }
                            break;

                        // SWP character layout: 8 data bits and a relative duration, with no
                        // parity bit.
                        case EMp007ContactInterface.Swp:
                            shouldContinue = TranslateSwpCharacter();
                            if (shouldContinue)
                            {
                                shouldContinue = TranslateSwpCharacterDate();
                            }
                            if (shouldContinue)
                            {
                                _translatorState = EMp007TranslatorState.FrameEventFound;
                            }
                            break;
                    }
                    break;

                case EMp007FrameTypeEvent.Transition:
                    switch (_spyEvent.Get<Mp007ContactSpyFrameEvent>().Interface)
                    {
                        // SWP transition: a 4-bit name and an absolute date.
                        case EMp007ContactInterface.Swp:
                            shouldContinue = TranslateSwpTransition();
                            if (shouldContinue)
                            {
                                shouldContinue = TranslateSwpTransitionDate();
                            }
                            if (shouldContinue)
                            {
                                var swpSpyEvent = _spyEvent.Get<Mp007SwpSpyTransitionEvent>();
                                switch (swpSpyEvent.Name)
                                {
                                    // Sof starts an SWP frame: both SWP reference dates are set to
                                    // its date, and the StartFrameFound state set by
                                    // TranslateSwpTransitionDate is replaced with FrameEventFound.
                                    case EMp007SwpTransitionName.Sof:
                                        _lastSwpAbsoluteDate = swpSpyEvent.Date;
                                        _previousSwpCharStartDate = swpSpyEvent.Date;
                                        _translatorState = EMp007TranslatorState.FrameEventFound;
                                        break;
                                    case EMp007SwpTransitionName.Eof:
                                        _translatorState = EMp007TranslatorState.Completed;
                                        break;
                                }
                            }
                            break;
                        // ISO transition: a 4-bit name and an absolute date; TrameInfo also
                        // carries an info frame after the date.
                        case EMp007ContactInterface.Iso:
                            shouldContinue = TranslateIsoTransition();

                            if (shouldContinue)
                            {
                                shouldContinue = TranslateIsoTransitionDate();
                            }

                            if (shouldContinue)
                            {
                                var swpSpyEvent = _spyEvent.Get<Mp007IsoSpyTransitionEvent>();
                                // Names other than StartChar and TrameInfo leave the state as it
                                // was and still return the transition event.
                                switch (swpSpyEvent.Name)
                                {
                                    case EMp007IsoTransitionName.StartChar:
                                        _lastIsoStartCharDate = swpSpyEvent.Date;
                                        _translatorState = EMp007TranslatorState.FrameEventFound;
                                        break;
                                    // A shortfall inside the info frame returns no event, so the
                                    // whole transition is decoded again once more bytes come.
                                    case EMp007IsoTransitionName.TrameInfo:
                                        _translatorState = EMp007TranslatorState.FrameEventFound;
                                        //translate Info frame
                                        shouldContinue = TranslateIsoTransitionInfoFrame();
                                        break;
                                }
                            }
                            break;
                    }
                    break;
            }
            return shouldContinue;
        }


        /// <summary>
        /// The three character readers share one layout, 8 bits stored as Character, and differ
        /// only in the event type they build, which later steps fetch for parity and dates.
        /// </summary>
        private bool TranslateContactlessCharacter()
        {
            var result = TranslateCurrent(8);
            if (result.ShouldContinue)
            {
                _spyEvent = new Mp007SpyCharacterEvent(_spyEvent.Get<Mp007SpyFrameEvent>())
                                {
                                    Character = (byte) int.Parse(result.Translation.ToString()),
                                };
            }
            return result.ShouldContinue;
        }

        private bool TranslateSwpCharacter()
        {
            var result = TranslateCurrent(8);
            if (result.ShouldContinue)
            {
                _spyEvent = new Mp007SwpSpyCharacterEvent(_spyEvent.Get<Mp007ContactSpyFrameEvent>())
                {
                    Character = (byte)int.Parse(result.Translation.ToString()),
                };
            }
            return result.ShouldContinue;
        }

        private bool TranslateIsoCharacter()
        {
            var result = TranslateCurrent(8);
            if (result.ShouldContinue)
            {
                _spyEvent = new Mp007IsoSpyCharacterEvent(_spyEvent.Get<Mp007ContactSpyFrameEvent>())
                {
                    Character = (byte)int.Parse(result.Translation.ToString()),
                };
            }
            return result.ShouldContinue;
        }

        /// <summary>
        /// Parity is one bit; Convert.ToBoolean maps 1 to true and 0 to false. The contact version
        /// below writes to the ISO character event instead.
        /// </summary>
        private bool TranslateContactlessParity()
        {
            var result = TranslateCurrent(1);
            if (!result.ShouldContinue)
            {
                return false;
            }

            _spyEvent.Get<Mp007SpyCharacterEvent>().Parity = Convert.ToBoolean(result.Translation);
            return true;
        }

        private bool TranslateContactParity()
        {
            var result = TranslateCurrent(1);
            if (!result.ShouldContinue)
            {
                return false;
            }

            _spyEvent.Get<Mp007IsoSpyCharacterEvent>().Parity = Convert.ToBoolean(result.Translation);
            return true;
        }
        
        /// <summary>
        /// Contactless transition names are 8 bits wide, while the SWP and ISO names below are 4
        /// bits; the contract's time base is passed to each transition event.
        /// </summary>
        private bool TranslateContactlessTransition()
        {
            var result = TranslateCurrent(8);
            if (result.ShouldContinue)
            {
                _spyEvent =
                    new Mp007SpyTransitionEvent(_spyEvent.Get<Mp007SpyFrameEvent>(), _spyContract.TimeBase)
                        {
                            Name = (EMp007TransitionName) int.Parse(result.Translation.ToString()),
                        };
            }
            return result.ShouldContinue;
        }

        private bool TranslateSwpTransition()
        {
            var result = TranslateCurrent(4);
            if (result.ShouldContinue)
            {
                _spyEvent =
                    new Mp007SwpSpyTransitionEvent(_spyEvent.Get<Mp007ContactSpyFrameEvent>(), _spyContract.TimeBase)
                    {
                        Name = (EMp007SwpTransitionName)int.Parse(result.Translation.ToString()),
                    };
            }
            return result.ShouldContinue;
        }

        private bool TranslateIsoTransition()
        {
            var result = TranslateCurrent(4);
            if (result.ShouldContinue)
            {
                _spyEvent =
                    new Mp007IsoSpyTransitionEvent(_spyEvent.Get<Mp007ContactSpyFrameEvent>(), _spyContract.TimeBase)
                    {
                        Name = (EMp007IsoTransitionName)int.Parse(result.Translation.ToString()),
                    };
            }
            return result.ShouldContinue;
        }

        /// <summary>
        /// Reads a 16-bit clock change value into a clock change event built from the ISO
        /// transition event.
        /// </summary>
        private bool TranslateIsoTransitionClockChange()
        {
            var result = TranslateCurrent(16);
            if (result.ShouldContinue)
            {
                _spyEvent = new Mp007IsoSpyTransitionClkChangeEvent(_spyEvent.Get<Mp007IsoSpyTransitionEvent>(), _spyContract.TimeBase)
                                {
                                    ClkChangeValue = int.Parse(result.Translation.ToString())
                                };
            }
            return result.ShouldContinue;
        }

        /// <summary>
        /// An info frame is a 3-bit kind followed by a kind-specific value: 16 bits for ClockMeas
        /// and EtuWidth, 2 bits for VccClass. Any other kind reads nothing more and is stored with
        /// value 0.
        /// </summary>
        private bool TranslateIsoTransitionInfoFrame()
        {
            var result = TranslateCurrent(3);

            if (result.ShouldContinue)
            {
                //store frame info data
                var frameInfo = (EMp007IsoInfoFrame) int.Parse(result.Translation.ToString());

                double value = 0;
                var size = 0;
                switch (frameInfo)
                {
                    // The raw count becomes 1024 / (count * 20e-9): a count of 512 gives 1024 /
                    // 1.024e-5 = 1e8. A count of 0 gives positive infinity under double
                    // arithmetic.
                    case EMp007IsoInfoFrame.ClockMeas:
                        size = 16;
                        result = TranslateCurrent(size);
                        value = double.Parse(result.Translation.ToString());
                        value = 1024 / (value * 1.0 * 20 * Math.Pow(10.0, -9.0));
                        break;
                    case EMp007IsoInfoFrame.EtuWidth:
                        size = 16;
                        result = TranslateCurrent(size);
                        value = int.Parse(result.Translation.ToString());
                        break;
                    // VccClass takes only 2 bits, so its value is 0 to 3.
                    case EMp007IsoInfoFrame.VccClass:
                        size = 2;
                        result = TranslateCurrent(size);
                        value = int.Parse(result.Translation.ToString());
                        break;
                }

                // result now holds the value read, or the 3-bit kind read when the kind has no
                // value, so a shortfall on the value returns false without building an event.
                if (result.ShouldContinue)
                {
                    // The initializer reads Date from _spyEvent before the assignment replaces it,
                    // so the new event takes the date of the transition just decoded.
                    _spyEvent = new Mp007IsoSpyTransitionInfoFrame(_spyEvent.Get<Mp007IsoSpyTransitionEvent>(), _spyContract.TimeBase)
                    {
                        Name = EMp007IsoTransitionName.TrameInfo,
                        Date = _spyEvent.Get<Mp007IsoSpyTransitionEvent>().Date,
                        FrameInfo = frameInfo,
                        Value = value,
                    };
                }
            }
            return result.ShouldContinue;
        }


        /// <summary>
        /// Every dated name reads AbsoluteDatingBitNumber bits scaled by the time base; the names
        /// differ only in the state they leave. Rfu reads no date and keeps the state, and an
        /// unlisted name returns false.
        /// </summary>
        private bool TranslateContactlessTransitionDate()
        {
            var shouldContinue = true;
            var transitionName = _spyEvent.Get<Mp007SpyTransitionEvent>().Name;
            switch (transitionName)
            {
                // StartEmd continues with header-based events; StartEndFrame switches the next
                // call to end-frame records through EndStartFrameFound.
                case EMp007TransitionName.StartEmd:
                case EMp007TransitionName.StartEndFrame:
                    var startEmdDateResult = TranslateContactlessDate();
                    shouldContinue = startEmdDateResult.ShouldContinue;
                    if (shouldContinue)
                    {
                        _spyEvent.Get<Mp007SpyTransitionEvent>().Date =
                           long.Parse(startEmdDateResult.Translation.ToString());

                        _translatorState =
                            transitionName == EMp007TransitionName.StartEmd
                                ? EMp007TranslatorState.FrameEventFound
                                : EMp007TranslatorState.EndStartFrameFound;
                    }
                    break;

                // These names close the record sequence with Completed, so the next call resets to
                // NotStarted.
                case EMp007TransitionName.EofVicinity:
                case EMp007TransitionName.EndEmd:
                    var endEmdDateResult = TranslateContactlessDate();
                    shouldContinue = endEmdDateResult.ShouldContinue;
                    if (shouldContinue)
                    {
                        _spyEvent.Get<Mp007SpyTransitionEvent>().Date =
                            long.Parse(endEmdDateResult.Translation.ToString());
                        _translatorState = EMp007TranslatorState.Completed;
                    }
                    break;

                // StartFrame sets StartFrameFound and the rest set FrameEventFound; the next call
                // reads a header-based record in both cases.
                case EMp007TransitionName.FcDetectOn:
                case EMp007TransitionName.StartFrame:
                case EMp007TransitionName.Sof:
                case EMp007TransitionName.Eof:
                case EMp007TransitionName.FcDetectOff:
                case EMp007TransitionName.ModulationOn:
                case EMp007TransitionName.ModulationOff:
                case EMp007TransitionName.PhaseChangeOn:
                case EMp007TransitionName.PhaseChangeOff:
                case EMp007TransitionName.FsDetectOn:
                case EMp007TransitionName.FsDetectOff:
                case EMp007TransitionName.TriggerOn:
                case EMp007TransitionName.TriggerOff:
                    var dateResult = TranslateContactlessDate();
                    shouldContinue = dateResult.ShouldContinue;
                    if (shouldContinue)
                    {
                        _spyEvent.Get<Mp007SpyTransitionEvent>().Date =
                            long.Parse(dateResult.Translation.ToString());
                        _translatorState = transitionName == EMp007TransitionName.StartFrame
                                               ? EMp007TranslatorState.StartFrameFound
                                               : EMp007TranslatorState.FrameEventFound;
                    }
                    break;

                // Rfu returns true without setting a Date, so the event is returned undated.
                case EMp007TransitionName.Rfu:
                    break;

                default:
                    shouldContinue = false;
                    break;
            }

            return shouldContinue;
        }

        /// <summary>
        /// ISO characters start at the last StartChar date and end one relative duration later:
        /// start 1000 and duration 80 give end 1080, so Duration equals the value read.
        /// </summary>
        private bool TranslateIsoCharacterDate()
        {
            var result = TranslateContactDate(true);
            var shouldCont = result.ShouldContinue;
            if (shouldCont)
            {
                var charDuration = long.Parse(result.Translation.ToString());
                var eventCharacter = _spyEvent.Get<Mp007IsoSpyCharacterEvent>();
                eventCharacter.StartDate = _lastIsoStartCharDate;
                eventCharacter.EndDate = eventCharacter.StartDate + charDuration;
                eventCharacter.Duration = eventCharacter.EndDate - eventCharacter.StartDate;
            }
            return shouldCont;
        }

        /// <summary>
        /// SWP characters chain from the Sof date: after Sof at 1000, a duration of 80 gives 1000
        /// to 1080, then a duration of 160 gives 1080 to 1160, because each end is measured from
        /// the Sof date and each start is the previous end.
        /// </summary>
        private bool TranslateSwpCharacterDate()
        {
            var result = TranslateContactDate(true);
            var shouldCont = result.ShouldContinue;
            if(shouldCont)
            {
                var charDuration = long.Parse(result.Translation.ToString());
                var eventCharacter = _spyEvent.Get<Mp007SwpSpyCharacterEvent>();
                eventCharacter.StartDate = _previousSwpCharStartDate;
                eventCharacter.EndDate = _lastSwpAbsoluteDate + charDuration;    //Swp character end index is always relative to last swp date
                eventCharacter.Duration = eventCharacter.EndDate - eventCharacter.StartDate;
                _previousSwpCharStartDate = eventCharacter.EndDate;
            }
            return shouldCont;
        }

        /// <summary>
        /// SWP transitions take an absolute date, stored as read without the contract's time base.
        /// </summary>
        private bool TranslateSwpTransitionDate()
        {
            var transitionName = _spyEvent.Get<Mp007SwpSpyTransitionEvent>().Name;

            //get date
            var dateResult = TranslateContactDate(false);
            var shouldContinue = dateResult.ShouldContinue;
            if (shouldContinue)
            {
                _spyEvent.Get<Mp007SwpSpyTransitionEvent>().Date = long.Parse(dateResult.Translation.ToString());

                // Eof sets Completed; other names keep the current state.
                switch (transitionName)
                {
                    case EMp007SwpTransitionName.Sof:
                        _translatorState = EMp007TranslatorState.StartFrameFound;
                        break;
                    case EMp007SwpTransitionName.Eof:
                        _translatorState = EMp007TranslatorState.Completed;
                        break;
                }
            }
            return shouldContinue;
        }

        /// <summary>
        /// ISO transition dates are absolute and, like SWP dates, not scaled by the time base; the
        /// state is left to TranslateContactEventName.
        /// </summary>
        private bool TranslateIsoTransitionDate()
        {
            var transitionName = _spyEvent.Get<Mp007IsoSpyTransitionEvent>().Name;
            
            //get date
            var dateResult = TranslateContactDate(false);
            var shouldContinue = dateResult.ShouldContinue;
            if (shouldContinue)
            {
                _spyEvent.Get<Mp007IsoSpyTransitionEvent>().Date = long.Parse(dateResult.Translation.ToString());
            }
            return shouldContinue;
        }

        /// <summary>
        /// Contact dates use the relative width for character durations and the absolute width
        /// otherwise. Rounding a whole number changes nothing here; the step only reboxes the value
        /// as a long.
        /// </summary>
        private TranslationResult TranslateContactDate(bool isRelative)
        {
            var dateResult = !isRelative ? TranslateCurrent(_spyContract.AbsoluteDatingBitNumber) : TranslateCurrent(_spyContract.RelativeDatingBitNumber);
            if (dateResult.ShouldContinue)
            {
                dateResult.Translation = (long) Math.Round((decimal) long.Parse(dateResult.Translation.ToString()));
            }
            return dateResult;
        }

        /// <summary>
        /// Contactless dates use the duration width for duration values and the absolute width
        /// otherwise, and are multiplied by the time base and rounded to the nearest whole number
        /// with ties to even: a raw 5 with time base 0.5 gives 2.5, stored as 2.
        /// </summary>
        private TranslationResult TranslateContactlessDate(bool isDurationDate = false)
        {
            var dateResult = !isDurationDate ? TranslateCurrent(_spyContract.AbsoluteDatingBitNumber) : TranslateCurrent(_spyContract.DurationDatingBitNumber);
            if (dateResult.ShouldContinue)
            {
                var read = Convert.ToInt64(dateResult.Translation);
                dateResult.Translation = (long) Math.Round(read*_spyContract.TimeBase);
            }
            return dateResult;
        }

        /// <summary>
        /// Contactless record layout: 1-bit sender, 1-bit frame type, then the name-specific part;
        /// each step runs only if the previous one read its bits.
        /// </summary>
        private bool TranslateContactLessEvent()
        {
            //translate general part of communication
            var translateContactlessEvent = TranslateContactlessSender();
            if (translateContactlessEvent)
            {
                translateContactlessEvent = TranslateContactlessFrameEventType();
            }
            if (translateContactlessEvent)
            {
                translateContactlessEvent = TranslateContactlessEventName();
            }
            return translateContactlessEvent;
        }

        /// <summary>
        /// Contact record layout: 1-bit interface, 1-bit sender, 1-bit frame type, then the part
        /// chosen by interface and type.
        /// </summary>
        private bool TranslateContactEvent()
        {
            //translate general part of communication
            var translateContactEvent = TranslateContactInterface();
            if (translateContactEvent)
            {
                translateContactEvent = TranslateContactSender();
            }
            if (translateContactEvent)
            {
                translateContactEvent = TranslateContactFrameEventType();
            }
            if (translateContactEvent)
            {
                translateContactEvent = TranslateContactEventName();
            }
            return translateContactEvent;
        }


        #endregion

        #region EndFrame

        /// <summary>
        /// End-frame records begin with a 3-bit type, read into the start/end frame event that
        /// Translate creates.
        /// </summary>
        private bool TranslateEndFrameEventHeader()
        {
            //translate end frame event type
            var result = TranslateCurrent(3);
            if (result.ShouldContinue)
            {
                _spyEvent.Get<Mp007SpyStartEndFrameEvent>().Type = 
                    (EMp007StartEndFrameType) int.Parse(result.Translation.ToString());
            }
            return result.ShouldContinue;
        }

        /// <summary>
        /// Builds a timing event whose sign defaults to Positive. EofDuration, SofDuration and
        /// AverageEgt values use the duration date width; ATypeCollision, FirstCharDate and
        /// LastCharDate use the absolute width.
        /// </summary>
        private bool TranslateContactlessTimeValue()
        {
            _spyEvent = new Mp007SpyTimingEvent(_spyEvent.Get<Mp007SpyStartEndFrameEvent>(),_spyContract.TimeBase)
                            {
                                Sign = EMp007SignedValueType.Positive
                            };

            var timingEvent = _spyEvent.Get<Mp007SpyTimingEvent>();
            var isDurationDate = (timingEvent.Type == EMp007StartEndFrameType.EofDuration 
                                    || timingEvent.Type == EMp007StartEndFrameType.SofDuration
                                    || timingEvent.Type == EMp007StartEndFrameType.AverageEgt);

            //translate timing value
            return TranslateTimingValue(isDurationDate);
        }

        /// <summary>
        /// Stores the scaled date as TimingValue. If it cannot be parsed as a long, the record is
        /// marked InvalidFrame, which makes Translate discard all buffered bytes.
        /// </summary>
        private bool TranslateTimingValue(bool isDurationDate =false)
        {
            var dateResult = TranslateContactlessDate(isDurationDate);
            if (dateResult.ShouldContinue)
            {
                long timingValue;
                if (long.TryParse(dateResult.Translation.ToString(), out timingValue))
                {
                    _spyEvent.Get<Mp007SpyTimingEvent>().TimingValue = timingValue;
                }
                else
                {
                    DebugTools.WriteLine("Invalid date (overflow)");
                    _translatorState = EMp007TranslatorState.InvalidFrame;
                    dateResult.ShouldContinue = false;
                }
            }
            return dateResult.ShouldContinue;
        }

        /// <summary>
        /// Reads a 1-bit sign into the timing event, replacing the Positive default.
        /// </summary>
        private bool TranslateTimingValueSign()
        {
            var result = TranslateCurrent(1);
            if (result.ShouldContinue)
            {
                _spyEvent.Get<Mp007SpyTimingEvent>().Sign = (EMp007SignedValueType) int.Parse(result.Translation.ToString());
            }
            return result.ShouldContinue;
        }

        private bool TranslateContactlessFrameType()
        {
            //translate frame type
            var result = TranslateCurrent(2);
            if (result.ShouldContinue)
            {
                _spyEvent.Get<Mp007SpyTypeAndBitRateEvent>().FrameType =
                    (EMp007FrameType)
                        int.Parse(result.Translation.ToString());
            }
            return result.ShouldContinue;
        }

        private bool TranslateContactlessBitRate()
        {
            //translate bitrate
            var result = TranslateCurrent(3);
            if (result.ShouldContinue)
            {
                _spyEvent.Get<Mp007SpyTypeAndBitRateEvent>().BitRate =
                    (EMp007BitRate) int.Parse(result.Translation.ToString());
            }
            return result.ShouldContinue;
        }

        /// <summary>
        /// Frame type and bit rate record: a 2-bit frame type, then a 3-bit bit rate, both stored
        /// on one event.
        /// </summary>
        private bool TranslateContactlessFrameAndBitRateEvent()
        {
            _spyEvent = new Mp007SpyTypeAndBitRateEvent(_spyEvent.Get<Mp007SpyStartEndFrameEvent>());
            var result = TranslateContactlessFrameType();
            if (result)
            {
                result = TranslateContactlessBitRate();
            }
            return result;
        }

        /// <summary>
        /// Timing and frame type records leave EndFrameEventFound, so the next call reads another
        /// end-frame record; EndEndFrame reads nothing more and sets Completed, ending the run. An
        /// unlisted type returns false with the state unchanged.
        /// </summary>
        private bool TranslateEndFrameEvent()
        {
            var isFinished = false;
            switch (_spyEvent.Get<Mp007SpyStartEndFrameEvent>().Type)
            {
                case EMp007StartEndFrameType.ATypeCollision:
                case EMp007StartEndFrameType.AverageEgt:
                case EMp007StartEndFrameType.SofDuration:
                case EMp007StartEndFrameType.EofDuration:
                    isFinished = TranslateContactlessTimeValue();
                    if (isFinished)
                    {
                        _translatorState = EMp007TranslatorState.EndFrameEventFound;
                    }
                    break;
                case EMp007StartEndFrameType.FirstCharDate:
                case EMp007StartEndFrameType.LastCharDate:
                    isFinished = TranslateContactlessTimeValue();
                    if (isFinished)
                    {
                        _translatorState = EMp007TranslatorState.EndFrameEventFound;
                    }
                    break;
                case EMp007StartEndFrameType.EndEndFrame:
                    isFinished = true;
                    _translatorState = EMp007TranslatorState.Completed;
                    break;
                case EMp007StartEndFrameType.FrameTypeAndBitRate:
                    isFinished = TranslateContactlessFrameAndBitRateEvent();
                    if (isFinished)
                    {
                        _translatorState = EMp007TranslatorState.EndFrameEventFound;
                    }
                    break;
            }
            return isFinished;
        }

        #endregion

        #endregion

        #region public methods

        /// <summary>
        /// Must be called before the first Translate; a new contract replaces the old one for all
        /// fields read afterwards.
        /// </summary>
        public void DefineContract(Mp007SpyContract spycontract)
        {
            _spyContract = spycontract;
        }

        /// <summary>
        /// Decodes at most one record from the fed bytes and returns its event, or null when the
        /// record was incomplete, carried no event or matched no known layout. State tells which
        /// case applies and selects the layout the next call expects.
        /// </summary>
        public Mp007SpyEvent Translate()
        {
            switch (_translatorState)
            {
                // States that end a record make the next call start a new record sequence.
                case EMp007TranslatorState.Completed:
                case EMp007TranslatorState.InvalidFrame:
                case EMp007TranslatorState.DateRefreshFound:
                    _translatorState = EMp007TranslatorState.NotStarted;
                    break;
                // A shortfall rewinds to the snapshot of the failed call, so the record is decoded
                // again with whatever bytes are now available; the bytes were kept for this.
                case EMp007TranslatorState.NotEnoughSourceBits:
                    _translatorState = _oldTranslatorState;
                    _indexInCurrentByte = _oldIndexInCurrentByte;
                    _positioninByteList = _oldPositionInByteList;
                    break;
            }

            if (_translatorState == EMp007TranslatorState.NotStarted)
            {
                _translatorState = EMp007TranslatorState.Started;
            }

            // Snapshot taken before any bit is read; only the NotEnoughSourceBits branch above
            // uses it.
            _oldIndexInCurrentByte = _indexInCurrentByte;
            _oldPositionInByteList = _positioninByteList;
            _oldTranslatorState = _translatorState;

            var shouldContinue = false;
            _spyEvent = new Mp007SpyEvent();

            // EndOfFileFound has no branch here, so nothing is read and null is returned.
            switch (_translatorState)
            {
                case EMp007TranslatorState.Started:
                case EMp007TranslatorState.StartFrameFound:
                case EMp007TranslatorState.FrameEventFound:
                    shouldContinue = TranslateHeader();
                    if (shouldContinue)
                    {
                        shouldContinue = TranslateEvent();
                    }
                    break;
                case EMp007TranslatorState.EndStartFrameFound:
                case EMp007TranslatorState.EndFrameEventFound:
                    // End-frame records skip the header and are read as a 3-bit type plus its
                    // value.
                    _spyEvent = new Mp007SpyStartEndFrameEvent(_spyEvent);
                    shouldContinue = TranslateEndFrameEventHeader();
                    if (shouldContinue)
                    {
                        shouldContinue = TranslateEndFrameEvent();
                    }
                    break;
            }

            // A failed step may leave _spyEvent half built; it is never returned.
            var mp007SpyEvent = shouldContinue ? _spyEvent : null;

            // Cleanup after the read: consumed whole bytes are dropped, an invalid frame drops all
            // bytes and a shortfall keeps them all, and each path except the exception resets the
            // byte position to 0. Any other state value raises an exception.
            switch (State)
            {
                case EMp007TranslatorState.Started:
                case EMp007TranslatorState.StartFrameFound:
                case EMp007TranslatorState.FrameEventFound:
                case EMp007TranslatorState.EndStartFrameFound:
                case EMp007TranslatorState.EndFrameEventFound:
                case EMp007TranslatorState.Completed:
                case EMp007TranslatorState.DateRefreshFound:
                case EMp007TranslatorState.EndOfFileFound:

                    // The goto reaches the NotEnoughSourceBits case so that InitTranslator runs
                    // after the removal; the order of the cases in the switch does not matter for
                    // this.
                    RemoveTreatedBytes(_bytes);
                    goto case EMp007TranslatorState.NotEnoughSourceBits;

                case EMp007TranslatorState.InvalidFrame:

                    RemoveAllBytes();
                    goto case EMp007TranslatorState.NotEnoughSourceBits;

                default:
                    throw new Exception("Translation Error, invalid Translator State.");

                case EMp007TranslatorState.NotEnoughSourceBits:

                    InitTranslator();
                    return mp007SpyEvent;
            }
        }

        #endregion

        /// <summary>
        /// Keeps the given list itself, not a copy, and Translate removes consumed bytes from it.
        /// After a shortfall the unread bytes stay in that list, so further data must arrive in a
        /// list that starts with them.
        /// </summary>
        public void Feed(List<byte> bytes)
        {
            _bytes = bytes;
        }
    }
}
