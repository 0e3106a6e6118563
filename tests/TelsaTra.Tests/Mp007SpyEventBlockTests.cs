/*
 * Checks how Mp007SpyEventBlock dates characters after the fact. Characters are stored first
 * without dates, and the timing, SOF and EOF events stored after them set StartDate and Duration
 * on those same objects, which the test keeps references to. SWP characters are dated instead as
 * each one is stored, starting from the SOF date.
 */
using System.Linq;
using TelsaTra.Mp007.Enums;
using TelsaTra.Mp007.Events;
using TelsaTra.Mp007.Events.Contact;
using Xunit;

namespace TelsaTra.Tests
{
    public class Mp007SpyEventBlockTests
    {
        private static Mp007SpyTimingEvent Timing(EMp007StartEndFrameType type, long value)
        {
            return new Mp007SpyTimingEvent { Type = type, TimingValue = value };
        }

        private static Mp007SpyCharacterEvent[] StoreCharacters(Mp007SpyEventBlock block, int count)
        {
            // Default-constructed characters. The block writes dates into these very objects,
            // which the test reads afterwards.
            var characters = Enumerable.Range(0, count).Select(i => new Mp007SpyCharacterEvent()).ToArray();
            foreach (var character in characters)
                block.Store(character);
            return characters;
        }

        [Fact]
        public void CharactersShareTheSpanFromFirstToLastCharDate()
        {
            var block = new Mp007SpyEventBlock();
            var characters = StoreCharacters(block, 4);
            block.Store(Timing(EMp007StartEndFrameType.FirstCharDate, 86000));
            block.Store(Timing(EMp007StartEndFrameType.LastCharDate, 5040));

            // Characters get equal durations and back-to-back starts, so the last one ends at
            // LastCharDate: 4040 + 1000 = 5040. In the second case, 300 + 300 = 600.
            Assert.Equal(new long[] { 1040, 2040, 3040, 4040 }, characters.Select(c => c.StartDate));
            Assert.All(characters, c => Assert.Equal(1000, c.Duration));

            // A first date below the offset starts at 0.
            block = new Mp007SpyEventBlock();
            characters = StoreCharacters(block, 2);
            block.Store(Timing(EMp007StartEndFrameType.FirstCharDate, 1000));
            block.Store(Timing(EMp007StartEndFrameType.LastCharDate, 600));
            Assert.Equal(new long[] { 0, 300 }, characters.Select(c => c.StartDate));
        }

        [Fact]
        public void EofDurationRedatesCharactersFromTheSofWithoutTheGaps()
        {
            var block = new Mp007SpyEventBlock();
            var sof = new Mp007SpyTransitionEvent { Name = EMp007TransitionName.Sof, Date = 100 };
            block.Store(sof);
            var characters = StoreCharacters(block, 3);
            var eof = new Mp007SpyTransitionEvent { Name = EMp007TransitionName.Eof, Date = 420 };
            block.Store(eof);
            block.Store(Timing(EMp007StartEndFrameType.AverageEgt, 10));
            block.Store(Timing(EMp007StartEndFrameType.SofDuration, 30));
            block.Store(Timing(EMp007StartEndFrameType.LastCharDate, 400));
            // EofDuration is stored last and leads to the dating asserted below. The EOF's
            // Duration becomes 420 − 400 = 20 instead of 50.
            block.Store(Timing(EMp007StartEndFrameType.EofDuration, 50));

            // The expected numbers fit this rule: the span from the SOF date to LastCharDate, less
            // one EGT gap between each pair of characters, is shared out and truncated. (400 − 100
            // − 2 × 10) / 3 = 93, and each next start adds 93 + 10.
            Assert.Equal(30, sof.Duration);
            Assert.Equal(new long[] { 100, 203, 306 }, characters.Select(c => c.StartDate));
            Assert.All(characters, c => Assert.Equal(93, c.Duration));
            // The EOF duration is cut to the time after the last character.
            Assert.Equal(20, eof.Duration);
        }

        [Fact]
        public void SwpCharactersChainFromTheSof()
        {
            var block = new Mp007SpyEventBlock();
            block.Store(new Mp007SwpSpyTransitionEvent { Name = EMp007SwpTransitionName.Sof, Date = 1000 });
            var first = new Mp007SwpSpyCharacterEvent { EndDate = 1300 };
            var second = new Mp007SwpSpyCharacterEvent { EndDate = 1700 };
            block.Store(first);
            block.Store(second);

            // The first starts at the SOF date 1000 and lasts 1300 − 1000 = 300. The second starts
            // at the first's end, 1300, and lasts 400.
            Assert.Equal((1000, 300), (first.StartDate, first.Duration));
            Assert.Equal((1300, 400), (second.StartDate, second.Duration));
        }
    }
}
