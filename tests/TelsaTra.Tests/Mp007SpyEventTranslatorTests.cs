/*
 * Feeds bit streams built by SpyStream to Mp007SpyEventTranslator and checks three things: the
 * decoded events, the field widths they record, and the state after each Translate call. A
 * contract with a TimeBase is defined before Feed, and Translate is then called repeatedly, each
 * call giving one event or null. The state tells the caller when to stop. NotEnoughSourceBits
 * means more bytes are needed, and bytes appended to the fed list are picked up later. End-frame
 * and contact events depend on state left by the events before them.
 */
using System.Collections.Generic;
using System.Linq;
using TelsaTra.Mp007.Enums;
using TelsaTra.Mp007.Events;
using TelsaTra.Mp007.Events.Contact;
using Xunit;

namespace TelsaTra.Tests
{
    public class Mp007SpyEventTranslatorTests
    {
        /// <summary>
        /// TimeBase scales contactless dates: with 0.5, a written date of 1000 is read as 500.
        /// </summary>
        private static Mp007SpyEventTranslator Translator(List<byte> bytes, double timeBase = 1)
        {
            var translator = new Mp007SpyEventTranslator();
            translator.DefineContract(new Mp007SpyContract { TimeBase = timeBase });
            translator.Feed(bytes);
            return translator;
        }

        private static List<Mp007SpyEvent> TranslateAll(Mp007SpyEventTranslator translator)
        {
            var events = new List<Mp007SpyEvent>();
            // Translate can return null without the stream ending, for example after an unknown
            // header or a date refresh, so only the two states below stop the loop.
            while (true)
            {
                var spyEvent = translator.Translate();
                if (spyEvent != null)
                    events.Add(spyEvent);
                if (translator.State == EMp007TranslatorState.NotEnoughSourceBits
                    || translator.State == EMp007TranslatorState.EndOfFileFound)
                    return events;
            }
        }

        private static int[] Widths(Mp007SpyEvent spyEvent)
        {
            // Bits holds the raw fields separated by spaces, so each field's length is its width
            // in bits.
            return spyEvent.Bits.Split(' ').Select(field => field.Length).ToArray();
        }

        [Fact]
        public void ContactlessEventsHaveTheContractWidthsAndScaledDates()
        {
            var bytes = new SpyStream()
                .Transition(EMp007TransitionName.ModulationOn, 1000, 1)
                .Character(0xA5)
                .ToBytes();

            var events = TranslateAll(Translator(bytes, 0.5));

            var transition = Assert.IsType<Mp007SpyTransitionEvent>(events[0]);
            // These are the header, sender, frame type, name and date fields that
            // SpyStream.Transition writes.
            Assert.Equal(new[] { 2, 1, 1, 8, 40 }, Widths(transition));
            Assert.Equal(EMp007Header.Contactless, transition.Header);
            Assert.Equal((EMp007EventSender)1, transition.Sender);
            Assert.Equal(EMp007TransitionName.ModulationOn, transition.Name);
            Assert.Equal(500, transition.Date);
            var character = Assert.IsType<Mp007SpyCharacterEvent>(events[1]);
            // A character ends in a one-bit parity field. SpyStream writes it as 1, which is read
            // as Parity true.
            Assert.Equal(new[] { 2, 1, 1, 8, 1 }, Widths(character));
            Assert.Equal(EMp007EventSender.PcdToPicc, character.Sender);
            Assert.Equal(0xA5, character.Character);
            Assert.True(character.Parity);
            Assert.Equal(2, events.Count);
        }

        [Fact]
        public void EndFrameEventsFollowStartEndFrameWithoutHeaderUntilEndEndFrame()
        {
            var bytes = new SpyStream()
                .Transition(EMp007TransitionName.StartEndFrame, 3000)
                .EndFrame(EMp007StartEndFrameType.FrameTypeAndBitRate, (int)EMp007FrameType.BType)
                .EndFrame(EMp007StartEndFrameType.SofDuration, 80)
                .EndFrame(EMp007StartEndFrameType.ATypeCollision, 3500)
                .EndFrame(EMp007StartEndFrameType.EndEndFrame)
                .Character(0x11)
                .ToBytes();
            var translator = Translator(bytes);

            Assert.IsType<Mp007SpyTransitionEvent>(translator.Translate());
            // After StartEndFrame the translator reads end-frame records without a header. Each is
            // a 3-bit type followed by a payload whose width depends on the type.
            Assert.Equal(EMp007TranslatorState.EndStartFrameFound, translator.State);
            var frameType = Assert.IsType<Mp007SpyTypeAndBitRateEvent>(translator.Translate());
            // FrameTypeAndBitRate is 3 bits of type, 2 bits of frame type and 3 more bits.
            // Durations take 14 bits, and other types such as ATypeCollision take a 40-bit date.
            Assert.Equal(new[] { 3, 2, 3 }, Widths(frameType));
            Assert.Equal(EMp007FrameType.BType, frameType.FrameType);
            var duration = Assert.IsType<Mp007SpyTimingEvent>(translator.Translate());
            Assert.Equal(new[] { 3, 14 }, Widths(duration));
            Assert.Equal(80, duration.TimingValue);
            var date = Assert.IsType<Mp007SpyTimingEvent>(translator.Translate());
            Assert.Equal(new[] { 3, 40 }, Widths(date));
            Assert.Equal(3500, date.TimingValue);
            var endEndFrame = Assert.IsType<Mp007SpyStartEndFrameEvent>(translator.Translate());
            Assert.Equal(EMp007StartEndFrameType.EndEndFrame, endEndFrame.Type);
            Assert.EndsWith("[ENDFRAME EVENT:EndEndFrame]", new Mp007SpyEndEndFrameEvent(endEndFrame).ToString());
            // EndEndFrame returns the translator to Completed, so the next record is read with a
            // header again, here a contactless character.
            Assert.Equal(EMp007TranslatorState.Completed, translator.State);
            Assert.IsType<Mp007SpyCharacterEvent>(translator.Translate());
        }

        [Fact]
        public void ContactEventsAreDatedFromTheirInterfaceStart()
        {
            var bytes = new SpyStream()
                .IsoTransition(EMp007IsoTransitionName.TrameInfo, 4000).Put((int)EMp007IsoInfoFrame.EtuWidth, 3).Put(372, 16)
                .IsoTransition(EMp007IsoTransitionName.StartChar, 5000)
                .IsoCharacter(0x3B, 900, 1)
                .SwpTransition(EMp007SwpTransitionName.Sof, 100)
                .SwpCharacter(0xA5, 300)
                .SwpCharacter(0x5A, 600)
                .SwpTransition(EMp007SwpTransitionName.Eof, 800)
                .ToBytes();
            var translator = Translator(bytes, 0.5);

            // The info frame carries a 3-bit kind and then a 16-bit value. As asserted here, its
            // date is not halved by the 0.5 time base.
            var info = Assert.IsType<Mp007IsoSpyTransitionInfoFrame>(translator.Translate());
            Assert.Equal(EMp007IsoInfoFrame.EtuWidth, info.FrameInfo);
            Assert.Equal(372, info.Value);
            Assert.Equal(4000, info.Date);
            Assert.IsType<Mp007IsoSpyTransitionEvent>(translator.Translate());
            var isoCharacter = Assert.IsType<Mp007IsoSpyCharacterEvent>(translator.Translate());
            Assert.Equal(new[] { 2, 1, 1, 1, 8, 1, 20 }, Widths(isoCharacter));
            Assert.Equal((EMp007EventSender)1, isoCharacter.Sender);
            // The ISO character is dated from the StartChar transition at 5000 and ends 900 later,
            // per its 20-bit duration field.
            Assert.Equal((5000, 5900), (isoCharacter.StartDate, isoCharacter.EndDate));
            Assert.Equal(EMp007TranslatorState.Completed, translator.State);

            Assert.Equal(EMp007SwpTransitionName.Sof, Assert.IsType<Mp007SwpSpyTransitionEvent>(translator.Translate()).Name);
            var first = Assert.IsType<Mp007SwpSpyCharacterEvent>(translator.Translate());
            var second = Assert.IsType<Mp007SwpSpyCharacterEvent>(translator.Translate());
            Assert.Equal(new[] { 2, 1, 1, 1, 8, 20 }, Widths(first));
            // Each SWP character's 20-bit field is an end offset from the SOF date: 100 + 300 =
            // 400 and 100 + 600 = 700. The second starts where the first ended.
            Assert.Equal((100, 400), (first.StartDate, first.EndDate));
            Assert.Equal((400, 700), (second.StartDate, second.EndDate));
            Assert.IsType<Mp007SwpSpyTransitionEvent>(translator.Translate());
            Assert.Equal(EMp007TranslatorState.Completed, translator.State);
        }

        [Fact]
        public void EndOfFileNeedsZeroPaddingAndAnUnknownHeaderGivesNoEvent()
        {
            var bytes = new SpyStream()
                .Put(3, 2)
                .Transition(EMp007TransitionName.FcDetectOn, 1000)
                .EndOfFile(1)
                .EndOfFile()
                .ToBytes();

            // The leading 2-bit header 3 yields no event. EndOfFile(1) leaves non-zero padding and
            // is not taken as the end. Only the zero-padded EndOfFile is reported, as a control
            // event, before the loop ends.
            var events = TranslateAll(Translator(bytes));

            Assert.Equal(EMp007TransitionName.FcDetectOn, Assert.IsType<Mp007SpyTransitionEvent>(events[0]).Name);
            var endOfFile = Assert.IsType<Mp007SpyControlEvent>(events[1]);
            Assert.Equal(EMp007ControlType.EndOfFile, endOfFile.Type);
            Assert.Equal(2, events.Count);
        }

        [Fact]
        public void ShortfallIsResumedWhenMoreBytesCome()
        {
            var all = new SpyStream().Transition(EMp007TransitionName.Sof, 123456789).ToBytes();
            // The transition is 2 + 1 + 1 + 8 + 40 = 52 bits, or 7 bytes, so 4 bytes leave it
            // short.
            var bytes = all.Take(4).ToList();
            var translator = Translator(bytes);

            // Translate gives null and waits. The rest is then appended to the same list that was
            // fed, and the next call decodes the whole transition.
            Assert.Null(translator.Translate());
            Assert.Equal(EMp007TranslatorState.NotEnoughSourceBits, translator.State);
            bytes.AddRange(all.Skip(4));
            var transition = Assert.IsType<Mp007SpyTransitionEvent>(translator.Translate());
            Assert.Equal(123456789, transition.Date);
            Assert.Equal(new[] { 2, 1, 1, 8, 40 }, Widths(transition));

            // A contact header that ends the bytes, and an info frame cut in its value, wait too.
            all = new SpyStream().Put((int)EMp007Header.Control, 2).Put((int)EMp007ControlType.DateRefresh, 4)
                .IsoTransition(EMp007IsoTransitionName.TrameInfo, 4000).Put((int)EMp007IsoInfoFrame.EtuWidth, 3).Put(372, 16)
                .ToBytes();
            // The first byte holds the 6-bit DateRefresh control record and the 2-bit contact
            // header. The whole stream is 6 + 49 + 3 + 16 = 74 bits, or 10 bytes.
            bytes = all.Take(1).ToList();
            translator = Translator(bytes);
            Assert.Null(translator.Translate());
            Assert.Equal(EMp007TranslatorState.DateRefreshFound, translator.State);
            // The contact header has been read but no bits follow it, so the translator reports a
            // shortfall instead of an event.
            Assert.Null(translator.Translate());
            Assert.Equal(EMp007TranslatorState.NotEnoughSourceBits, translator.State);
            // This makes 9 bytes, or 72 bits, two short of the 16-bit value, so the translator
            // still waits.
            bytes.AddRange(all.Skip(1).Take(all.Count - 2));
            Assert.Null(translator.Translate());
            Assert.Equal(EMp007TranslatorState.NotEnoughSourceBits, translator.State);
            bytes.AddRange(all.Skip(all.Count - 1));
            var info = Assert.IsType<Mp007IsoSpyTransitionInfoFrame>(translator.Translate());
            Assert.Equal((4000, 372.0), (info.Date, info.Value));
        }
    }
}
