/*
 * Checks the MPLog records that Mp007InStreamFactory writes for spy events. Events are stored in a
 * Mp007SpyEventBlock, the block is turned into bytes, and the result is compared with records
 * built by SpyStream.Record: two code bytes and a six-byte date each. A frame-type event stored
 * last decides how the contactless characters and transitions before it are coded. One test sets
 * the static FirstFcDetect flag, and the assembly attribute in SpyStream.cs runs tests one at a
 * time, so no other test changes that flag mid-run.
 */
using System;
using System.Linq;
using TelsaTra.Mp007.Enums;
using TelsaTra.Mp007.Events;
using TelsaTra.Mp007.Events.Contact;
using TelsaTra.Mp007.Factories;
using Xunit;
using static TelsaTra.Tests.SpyStream;

namespace TelsaTra.Tests
{
    public class Mp007InStreamFactoryTests
    {
        /// <summary>
        /// Sender value 1 stands for the direction other than PcdToPicc. It adds 1 to the first
        /// code byte of each character record.
        /// </summary>
        private static readonly EMp007EventSender OtherSender = (EMp007EventSender)1;

        private static byte[] ToBytes(params Mp007SpyEvent[] events)
        {
            var block = new Mp007SpyEventBlock();
            foreach (var spyEvent in events)
                block.Store(spyEvent);
            var bytes = block.ToBytes();
            // Records are 8 bytes each, so this ties EventCount to records written rather than to
            // events stored. SOF, EOF and frame-type events may give no record.
            Assert.Equal(bytes.Length / 8, block.EventCount);
            return bytes;
        }

        private static Mp007SpyTransitionEvent Transition(EMp007TransitionName name, long date, EMp007EventSender sender = EMp007EventSender.PcdToPicc)
        {
            return new Mp007SpyTransitionEvent
            {
                Header = EMp007Header.Contactless, Type = EMp007FrameTypeEvent.Transition, Name = name, Date = date, Sender = sender
            };
        }

        private static Mp007SpyTypeAndBitRateEvent FrameType(EMp007FrameType frameType)
        {
            return new Mp007SpyTypeAndBitRateEvent { FrameType = frameType };
        }

        [Fact]
        public void CharacterRecordsCodeFrameTypeAndDirection()
        {
            // Frame types step the first code by 2, leaving the odd value for the sender
            // direction: AType 0, BType 2, Felica 4, Vicinity 6.
            var codes = new[] { (EMp007FrameType.AType, 0), (EMp007FrameType.BType, 2), (EMp007FrameType.Felica, 4), (EMp007FrameType.Vicinity, 6) };
            foreach (var (frameType, code) in codes)
            {
                foreach (var (sender, direction) in new[] { (EMp007EventSender.PcdToPicc, 0), (OtherSender, 1) })
                {
                    var character = new Mp007SpyCharacterEvent
                    {
                        Header = EMp007Header.Contactless, Type = EMp007FrameTypeEvent.Character, Sender = sender,
                        Character = 0x5A, StartDate = 100, Duration = 80
                    };
                    // Worked case, BType from OtherSender: code 2 + 1 = 3 dated at StartDate 100,
                    // then the character 0x5A with 112 + 3 = 115 dated at StartDate + Duration =
                    // 180.
                    Assert.Equal(Records(Record(code + direction, 96, 100), Record(0x5A, 112 + code + direction, 180)),
                        ToBytes(character, FrameType(frameType)));
                }
            }

            // ISO characters use first codes 10 and 11 and second codes 122 and 123 by sender,
            // dated at StartDate and then EndDate.
            Assert.Equal(Records(Record(10, 96, 10), Record(0x3B, 122, 20), Record(11, 96, 30), Record(0x3F, 123, 40)),
                ToBytes(new Mp007IsoSpyCharacterEvent { Header = EMp007Header.Contact, Sender = EMp007EventSender.OutputOfLogics, Character = 0x3B, StartDate = 10, EndDate = 20 },
                    new Mp007IsoSpyCharacterEvent { Header = EMp007Header.Contact, Sender = OtherSender, Character = 0x3F, StartDate = 30, EndDate = 40 }));
            // These SWP characters set no StartDate. The first starts at 0 and the second at 20,
            // the first one's EndDate, because the block chains SWP characters.
            Assert.Equal(Records(Record(12, 96, 0), Record(0xA5, 124, 20), Record(13, 96, 20), Record(0x5A, 125, 40)),
                ToBytes(new Mp007SwpSpyCharacterEvent { Header = EMp007Header.Contact, Sender = EMp007EventSender.OutputOfLogics, Character = 0xA5, EndDate = 20 },
                    new Mp007SwpSpyCharacterEvent { Header = EMp007Header.Contact, Sender = OtherSender, Character = 0x5A, EndDate = 40 }));
        }

        [Fact]
        public void OnlyTypeBFramesGetSofAndEofRecords()
        {
            var character = new Mp007SpyCharacterEvent
            {
                Header = EMp007Header.Contactless, Type = EMp007FrameTypeEvent.Character, Sender = OtherSender, StartDate = 1200, Duration = 100
            };
            var sof = Transition(EMp007TransitionName.Sof, 1000, OtherSender);
            var eof = Transition(EMp007TransitionName.Eof, 2000, OtherSender);
            eof.Duration = 300;

            // A zero SOF duration becomes the gap to the first character.
            Assert.Equal(Records(Record(41, 144, 800), Record(9, 144, 1000), Record(3, 96, 1200), Record(0, 115, 1300),
                    Record(5, 96, 1700), Record(13, 144, 2000)),
                ToBytes(sof, character, eof, FrameType(EMp007FrameType.BType)));
            // The SOF event's own Duration became 1200 − 1000 = 200, which also dates its first
            // record at 1000 − 200 = 800. The EOF's 300 dates its first record at 2000 − 300 =
            // 1700.
            Assert.Equal(200, sof.Duration);
            // With AType only the character records from OtherSender remain, codes 0 + 1 and 113.
            // The SOF and EOF transitions add nothing.
            Assert.Equal(Records(Record(1, 96, 1200), Record(0, 113, 1300)),
                ToBytes(Transition(EMp007TransitionName.Sof, 1000), character, Transition(EMp007TransitionName.Eof, 2000), FrameType(EMp007FrameType.AType)));
        }

        [Fact]
        public void TransitionRecords()
        {
            // FirstFcDetect is static, so it is set here before the FcDetectOn event. With it
            // false, that event gives a leading record dated 5 before its own record at 1000.
            Mp007InStreamFactory.FirstFcDetect = false;
            Assert.Equal(Records(Record(2, 16, 5), Record(3, 16, 1000)), ToBytes(Transition(EMp007TransitionName.FcDetectOn, 1000)));
            Assert.Equal(Record(2, 16, 2000), ToBytes(Transition(EMp007TransitionName.FcDetectOff, 2000)));

            // Eight transitions give six records. StartFrame and StartEndFrame add none, and the
            // TriggerOff record is dated 5006 although its event is dated 6.
            Assert.Equal(Records(Record(10, 16, 1), Record(13, 16, 2), Record(7, 16, 3), Record(8, 16, 4), Record(1, 160, 5), Record(0, 160, 5006)),
                ToBytes(Transition(EMp007TransitionName.ModulationOn, 1), Transition(EMp007TransitionName.ModulationOff, 2, OtherSender),
                    Transition(EMp007TransitionName.PhaseChangeOn, 3), Transition(EMp007TransitionName.FsDetectOff, 4),
                    Transition(EMp007TransitionName.TriggerOn, 5), Transition(EMp007TransitionName.TriggerOff, 6),
                    Transition(EMp007TransitionName.StartFrame, 7), Transition(EMp007TransitionName.StartEndFrame, 8)));
        }

        [Fact]
        public void IsoInfoFramesSplitTheirValueOverTwoRecords()
        {
            Mp007IsoSpyTransitionInfoFrame Info(EMp007IsoInfoFrame kind, double value)
            {
                return new Mp007IsoSpyTransitionInfoFrame
                {
                    Header = EMp007Header.Contact, Type = EMp007FrameTypeEvent.Transition, Name = EMp007IsoTransitionName.TrameInfo,
                    FrameInfo = kind, Value = value, Date = 1000, Duration = 100
                };
            }

            // Kinds that carry a value give two records. EtuDuration's first is dated Date −
            // Duration = 900; both of EtuWidth's are dated at Date 1000.
            Assert.Equal(Records(Record(0xC2, 0xE2, 900), Record(0x13, 0xE0, 1000)), ToBytes(Info(EMp007IsoInfoFrame.EtuDuration, 300000)));
            Assert.Equal(Records(Record(0x48, 0xE7, 1000), Record(0x19, 0xE0, 1000)), ToBytes(Info(EMp007IsoInfoFrame.EtuWidth, 372)));
            // VccClass gives one record with its value 2 as first code, dated 900. ClockMeas gives
            // none.
            Assert.Equal(Record(2, 48, 900), ToBytes(Info(EMp007IsoInfoFrame.VccClass, 2)));
            Assert.Empty(ToBytes(Info(EMp007IsoInfoFrame.ClockMeas, 51200)));
        }

        [Fact]
        public void FallingEmdClosesContactTrafficWithAClockOffRecord()
        {
            var fallingEmd = new Mp007SpyControlEvent { Header = EMp007Header.Control, Type = EMp007ControlType.ControlFallingEmd };
            var isoCharacter = new Mp007IsoSpyCharacterEvent { Header = EMp007Header.Contact, Sender = EMp007EventSender.OutputOfLogics, Character = 0x90, StartDate = 10, EndDate = 20 };

            // A falling EMD after ISO traffic adds a closing record dated 20, the end of the last
            // contact character. With no contact character before it, nothing is written.
            Assert.Equal(Records(Record(10, 96, 10), Record(0x90, 122, 20), Record(25, 16, 20)), ToBytes(isoCharacter, fallingEmd));
            Assert.Empty(ToBytes(fallingEmd));
        }
    }
}
