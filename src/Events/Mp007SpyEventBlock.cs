/*
 * Keeps a block of spy events that Store fills one at a time, working out block-level state as
 * each event arrives: the header from the first event carrying one, the end-of-file flag, the
 * frame type and bit rate, and the start dates and durations of the characters. It records the
 * list positions of character events and of the SOF and EOF transitions, so that later timing
 * events can go back and patch those earlier events in place. This means arrival order matters:
 * FirstCharDate, AverageEgt and SofDuration values only feed the recomputations if they are stored
 * before LastCharDate or EofDuration. ToBytes passes the whole list to an Mp007InStreamFactory and
 * takes its event count. Clone copies the list and the derived state. Swp tick dates live in a
 * static queue that is shared by every block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelsaTra.Mp007.Enums;
using TelsaTra.Mp007.Events;
using TelsaTra.Mp007.Events.Contact;
using TelsaTra.Mp007.Factories;
using TelsaTra.Mp007.Tools;
using MPModel.Exceptions;

namespace TelsaTra.Mp007.Events
{
    /// <summary>
    /// Mp007 Spy Event Block
    /// </summary>
    [Serializable]
    public class Mp007SpyEventBlock : List<Mp007SpyEvent>, IDisposable
    {
        #region Attribute
        /// <summary>
        /// Index du SOF
        /// </summary>
        private int _sofIndex;

        /// <summary>
        /// Index du EOF
        /// </summary>
        private int _eofIndex;

        /// <summary>
        /// Date du premier caractère
        /// </summary>
        private long _firstCharDate;

        /// <summary>
        /// Date du dernier caractère
        /// </summary>
        private long _lastCharDate;

        /// <summary>
        /// Egt moyen du bloc
        /// </summary>
        private long _egtCharAverage;

        /// <summary>
        /// Date du SOF
        /// </summary>
        private long _sofEndDate;

        /// <summary>
        /// Flag indiquant que le header est deja positionne
        /// </summary>
        private bool _isHeaderAlreadySet;
        #endregion Attribute

        #region Members

        /// <summary>
        /// Flag pour Dispose 
        /// </summary>
        private bool _alreadyDisposed;

        /// <summary>
        /// Date du debut des caracteres
        /// </summary>
        private long _startCharactersDate;

        /// <summary>
        /// Date de fin des caracteres
        /// </summary>
        private long _endCharactersDate;

        /// <summary>
        /// Date de debut du caractere Swp courant
        /// </summary>
        private long _currentSwpStartDate;

        /// <summary>
        /// Dates des derniers ticks Swp
        /// </summary>
        private static Queue<long> _tickSwpDateQueue;


        #endregion Members

        #region Property

        /// <summary>
        /// Flag du Header
        /// </summary>
        /// <value>Header value.</value>
        public EMp007Header Header { get; private set; }

        /// <summary>
        /// Flag du type de trame
        /// </summary>
        /// <value>Frame type value.</value>
        public EMp007FrameType FrameType { get; private set; }

        /// <summary>
        /// Flag du bitrate de trame
        /// </summary>
        /// <value>Bit rate value.</value>
        public EMp007BitRate BitRate { get; private set; }

        /// <summary>
        /// Flag du nombre dd'event
        /// </summary>
        /// <value>Event count value.</value>
        public int EventCount { get; private set; }


        /// <summary>
        /// Flag de fin de fichier
        /// </summary>
        /// <value>End of file value.</value>
        public bool IsEndOfFile { get; set; }

        /// <summary>
        /// Date du premier caractere traitee
        /// </summary>
        private bool _isFirstCharacterDatePerformed;

        /// <summary>
        /// Date du dernier caractere atteinte
        /// </summary>
        private bool _lastCharacterDateReached;

        /// <summary>
        /// EOF decode
        /// </summary>
        private bool _eofDecoded;
        #endregion Property

        #region Attributs

        /// <summary>
        /// Objet permettant la conversion de l'objet en tableau de byte
        /// </summary>
        private Mp007InStreamFactory _factory;

        /// <summary>
        /// Liste des index des caractère
        /// </summary>
        private List<int> _charIndexQueue = new List<int>();
        #endregion Attributs

        #region Ctor

        /// <summary>
        /// Default constructor
        /// </summary>
        public Mp007SpyEventBlock()
        {
            // Every derived property starts at Unknown, so a block that never sees a header, type
            // or bit-rate event still reports Unknown.
            Header = EMp007Header.Unknown;
            FrameType = EMp007FrameType.Unknown;
            BitRate = EMp007BitRate.Unknown;

            // These flags control Store: the header is taken only once, and _eofDecoded stops
            // later StartEndFrame transitions from overwriting the end date.
            _isHeaderAlreadySet = false;
            _isFirstCharacterDatePerformed = false;
            _lastCharacterDateReached = false;
            _eofDecoded = false;
            IsEndOfFile = false;

            // Each block owns its own factory, and ToBytes reads that factory's EventCount after
            // translating.
            _factory = new Mp007InStreamFactory();
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public Mp007SpyEventBlock(IEnumerable<Mp007SpyEvent> frame)
            : base(frame)
        {
            // The events passed in are only copied into the list and never go through Store, so no
            // header, dates or character indices are derived from them here.
            Header = EMp007Header.Unknown;
            FrameType = EMp007FrameType.Unknown;
            BitRate = EMp007BitRate.Unknown;

            _isHeaderAlreadySet = false;
            _isFirstCharacterDatePerformed = false;
            _lastCharacterDateReached = false;
            _eofDecoded = false;
            IsEndOfFile = false;

            _factory = new Mp007InStreamFactory();
        }

        #endregion Ctor       

        #region Mehods   

        /// <summary>
        /// Store events
        /// </summary>
        /// <param name="spyEvent">Event</param>
        public void Store(Mp007SpyEvent spyEvent)
        {
            
            // The event is added before it is inspected, so Count - 1 is its own position for the
            // index bookkeeping below.
            Add(spyEvent);
            // Any exception raised while deriving state is traced through CErrorTools and
            // swallowed, so the event stays in the block even if its dates were not computed.
            try
            {
                

                // Only the first event that carries a header sets Header; headers on later events
                // are ignored.
                if (!_isHeaderAlreadySet && spyEvent is Mp007SpyEventWithHeader)
                {
                    Header = spyEvent.Get<Mp007SpyEventWithHeader>().Header;
                    _isHeaderAlreadySet = true;
                }

                // Si on est a la fin du fichier on s'arrete
                if (spyEvent is Mp007SpyControlEvent && spyEvent.Get<Mp007SpyControlEvent>().Type == EMp007ControlType.EndOfFile)
                    IsEndOfFile = true;

                // Character events are not dated on arrival. Their positions are kept so that a
                // later LastCharDate or EofDuration timing event can date them. After Add, Count
                // is at least one, so the stored index is the last position.
                if (spyEvent is Mp007SpyCharacterEvent)
                {
                    _charIndexQueue.Add(Count > 0 ? Count - 1 : 0);
                }
                else if (spyEvent is Mp007SpyTransitionEvent)
                {
                    var valueToSwitchOn = spyEvent.Get<Mp007SpyTransitionEvent>();
                    switch (valueToSwitchOn.Name)
                    {
                        // StartFrame and Sof both set the start of the characters. Sof also
                        // records its index so that a later SofDuration event can patch its
                        // duration.
                        case EMp007TransitionName.StartFrame:
                            _startCharactersDate = valueToSwitchOn.Date;
                            break;
                        case EMp007TransitionName.Sof:
                            _startCharactersDate = valueToSwitchOn.Date;
                            _sofIndex = Count > 0 ? Count - 1 : 0;
                            break;
                        // Eof records the end date and its own index, and sets _eofDecoded so that
                        // later StartEndFrame transitions leave the end date alone.
                        case EMp007TransitionName.Eof:
                            _endCharactersDate = valueToSwitchOn.Date;
                            _eofDecoded = true;
                            _eofIndex = Count > 0 ? Count - 1 : 0;
                            break;
                        case EMp007TransitionName.StartEndFrame:
                            // En LB on a des cycles inactif entre les caractères
                            // il faut donc utiliser le premier start end cycle 
                            // trouvé comme date de fin de caractère
                            if (_eofDecoded) break;
                            _endCharactersDate = valueToSwitchOn.Date;
                            break;
                    }
                }
                else if (spyEvent is Mp007SpyTimingEvent)
                {
                    var timingEvent = spyEvent.Get<Mp007SpyTimingEvent>();

                    if (timingEvent.Type == EMp007StartEndFrameType.FirstCharDate)
                    {
                        // For example, a timing value of 100000 gives 100000 - 84960 = 15040, and
                        // any value below 84960 is clamped to 0.
                        _firstCharDate = timingEvent.TimingValue;
                        // Time in ticks
                        _firstCharDate -= 84960;
                        if (_firstCharDate < 0)
                            _firstCharDate = 0;
                    }
                    else if (timingEvent.Type == EMp007StartEndFrameType.LastCharDate)
                    {
                        // With no recorded characters there is nothing to spread the span over,
                        // and returning here also avoids dividing by zero.
                        if (_charIndexQueue.Count <= 0)
                            return;
                        _lastCharDate = timingEvent.TimingValue;
                        // The span is split evenly across the characters. With a first date of 0,
                        // a last date of 1000 and four characters, each gets 250 and they start at
                        // 0, 250, 500 and 750. Integer division drops any remainder, and if no
                        // FirstCharDate event arrived, the span starts at 0.
                        var unityByte = (_lastCharDate - _firstCharDate) / _charIndexQueue.Count;

                        var charDate = _firstCharDate;
                        foreach (var valueIndex in _charIndexQueue)
                        {
                            var casted = this[valueIndex] as Mp007SpyCharacterEvent;
                            if (casted != null)
                            {
                                casted.StartDate = charDate;
                                casted.Duration = (int)unityByte;
                                charDate += unityByte;
                            }
                        }
                    }
                    else if (timingEvent.Type == EMp007StartEndFrameType.AverageEgt)
                    {
                        _egtCharAverage = timingEvent.TimingValue;
                    }
                    else if (timingEvent.Type == EMp007StartEndFrameType.SofDuration)
                    {
                        // SofDuration only applies when the event at _sofIndex is a transition
                        // named Sof; _sofEndDate then takes that transition's Date. If that event
                        // is not a transition, _sofEndDate goes back to 0, which makes a later
                        // EofDuration skip the recomputation. _sofIndex stays 0 until a Sof is
                        // stored.
                        if (this[_sofIndex] is Mp007SpyTransitionEvent valueEvent)
                        {
                            if (valueEvent.Name == EMp007TransitionName.Sof)
                            {
                                valueEvent.Duration = (int)timingEvent.TimingValue;
                                _sofEndDate = valueEvent.Date;
                            }
                        }
                        else
                        {
                            _sofEndDate = 0;
                            return;
                        }
                    }
                    else if (timingEvent.Type == EMp007StartEndFrameType.EofDuration)
                    {
                        // Recomputing needs at least one character and a nonzero SOF date.
                        if (_charIndexQueue.Count <= 0 || _sofEndDate == 0)
                            return;
                        // Recalcul  des dates
                        var egtTime = _egtCharAverage * (_charIndexQueue.Count - 1);
                        // For example, with an SOF date of 1000, a last date of 5000, an average
                        // of 100 and three characters: egtTime is 200, the interval is (5000 -
                        // 1000 - 200) / 3 = 1266, and the characters start at 1000, 2366 and 3732.
                        var averageDateInterval = (_lastCharDate - _sofEndDate - egtTime) / _charIndexQueue.Count;
                        var charDate = _sofEndDate;
                        foreach (var valueIndex in _charIndexQueue)
                        {
                            if (valueIndex <= Count)
                            {
                                var casted = this[valueIndex] as Mp007SpyCharacterEvent;
                                casted.StartDate = charDate;
                                casted.Duration = (int)averageDateInterval;
                                charDate = averageDateInterval + _egtCharAverage + charDate;
                            }
                        }

                        // The EOF duration is capped at the gap between the last character date
                        // and the EOF date. For example, with an EOF Date of 6000 and a last date
                        // of 5000, a timing value of 1500 gives 1000, while 800 stays 800.
                        if (this[_eofIndex] is Mp007SpyTransitionEvent valueEvent)
                        {
                            if (valueEvent.Name == EMp007TransitionName.Eof)
                            {
                                var duration = (int)timingEvent.TimingValue;
                                if (duration > (valueEvent.Date - _lastCharDate))
                                    valueEvent.Duration = valueEvent.Date - _lastCharDate;
                                else
                                    valueEvent.Duration = (int)timingEvent.TimingValue;
                            }
                        }
                        else
                            return;
                    }

                }
                else if (spyEvent is Mp007SpyTypeAndBitRateEvent)
                {
                    // Unlike Header, these are overwritten by every type-and-bit-rate event, so
                    // the last one stored wins.
                    var casted = spyEvent.Get<Mp007SpyTypeAndBitRateEvent>();
                    FrameType = casted.FrameType;
                    BitRate = casted.BitRate;
                }
                else if (spyEvent is Mp007SwpSpyTransitionEvent)
                {
                    // The queue is static: the first Swp transition stored in any block creates
                    // it, and after that every block reads and changes the same queue.
                    if (_tickSwpDateQueue == null)
                    {
                        _tickSwpDateQueue = new Queue<long>();
                    }
                    var casted = spyEvent.Get<Mp007SwpSpyTransitionEvent>();
                    switch (casted.Name)
                    {
                        case EMp007SwpTransitionName.Sof:
                            // The Sof date becomes the start date of the next Swp character.
                            _currentSwpStartDate = casted.Date;
                            break;
                        case EMp007SwpTransitionName.SwpTick:
                            // The queue holds at most two tick dates: once it holds two, the
                            // oldest is dropped before the new one is added.
                            if (_tickSwpDateQueue.Count > 1) _tickSwpDateQueue.Dequeue();
                            _tickSwpDateQueue.Enqueue(casted.Date);
                            break;
                        case EMp007SwpTransitionName.LogicsS1On:
                        case EMp007SwpTransitionName.LogicsS1Off:
                        case EMp007SwpTransitionName.LogicsS2On:
                        case EMp007SwpTransitionName.LogicsS2Off:
                            // When two ticks are held, a logic transition is re-dated to the older
                            // tick, which is then removed. With fewer than two, the transition
                            // keeps its own date.
                            if (_tickSwpDateQueue.Count > 1) casted.Date = _tickSwpDateQueue.Dequeue();
                            break;
                    }
                }
                else if (spyEvent is Mp007SwpSpyCharacterEvent)
                {
                    // Swp characters form a chain: each starts where the previous one ended, or at
                    // the last Sof date. For example, a start of 200 and an end of 260 give a
                    // duration of 60, and the next character starts at 260. EndDate must already
                    // be set before Store is called.
                    var casted = spyEvent.Get<Mp007SwpSpyCharacterEvent>();
                    casted.StartDate = _currentSwpStartDate;
                    casted.Duration = (int)(casted.EndDate - casted.StartDate);
                    _currentSwpStartDate = casted.EndDate;
                }
            }
            catch(Exception e)
            {
                CErrorTools.TraceError(e);
            }
        }

        /// <summary>
        /// Get the MP007 stream bytes 
        /// </summary>
        /// <returns>byte[]</returns>
        public byte[] ToBytes()
        {
            var hexabytesList = new List<byte>();
            // The factory's result replaces the empty list created on the line above.
            hexabytesList = _factory.Translate(this);
            // EventCount only changes here, so it stays 0 until ToBytes has been called once.
            EventCount = _factory.EventCount;
            return hexabytesList.ToArray();
        }

        /// <summary>
        /// Destroy function
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing. The events and character indices are cleared, but the
            // derived dates and flags are left as they were.
            if (_alreadyDisposed)
                return;
            Clear();
            _charIndexQueue.Clear();
            _alreadyDisposed = true;

        }

        /// <summary>
        /// détruit l'objet
        /// </summary>
        ~Mp007SpyEventBlock()
        {
            // The finalizer runs the same Dispose, which clears the list if that has not already
            // been done.
            if (!_alreadyDisposed)
                Dispose();
        }

        #endregion Mehods

        /// <summary>
        /// Cloning the block
        /// </summary>
        /// <returns></returns>
        public Mp007SpyEventBlock Clone()
        {
            // The copy constructor puts the same event references into a new list, and the
            // initializer then copies the derived state. EventCount and _currentSwpStartDate start
            // fresh in the clone.
            var result = new Mp007SpyEventBlock(this)
            {
                BitRate = BitRate,
                Header = Header,
                FrameType = FrameType,
                Capacity = Capacity,
                _endCharactersDate = _endCharactersDate,
                _eofDecoded = _eofDecoded,
                _isHeaderAlreadySet = _isHeaderAlreadySet,
                _isFirstCharacterDatePerformed = _isFirstCharacterDatePerformed,
                _lastCharacterDateReached = _lastCharacterDateReached,
                _startCharactersDate = _startCharactersDate,
                _firstCharDate = _firstCharDate,
                _lastCharDate = _lastCharDate,
                _egtCharAverage = _egtCharAverage,
                _sofEndDate = _sofEndDate,
                _sofIndex = _sofIndex,
                _eofIndex = _eofIndex,
                IsEndOfFile = IsEndOfFile,
            };
            // The index list is copied so that the clone's character positions are independent of
            // this block's; when it is empty, the clone keeps its own new empty list.
            if (_charIndexQueue.Count > 0)
                result._charIndexQueue = new List<int>(_charIndexQueue);
            return result;
        }
    }
}
