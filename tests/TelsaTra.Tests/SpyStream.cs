/*
 * Builds MP007 spy bit streams for the tests. Each method appends one event's fields, MSB first,
 * to a list of single bits and returns the same builder for chaining. ToBytes packs the bits into
 * bytes and zero-fills the last byte. The static Record and Records helpers build the MPLog bytes
 * the factory tests expect. The assembly attribute here turns off parallel runs for the whole test
 * assembly, so tests that set static state such as FirstFcDetect never overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelsaTra.Mp007.Enums;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelsaTra.Tests
{
    /// <summary>
    /// Writes an MP007 spy bit stream, MSB first, with the default contract's widths.
    /// </summary>
    public class SpyStream
    {
        /// <summary>
        /// One entry per bit, 0 or 1, in stream order.
        /// </summary>
        private readonly List<int> _bits = new List<int>();

        public SpyStream Put(long value, int width)
        {
            // Only the low width bits are written; for example, Put(5, 2) appends 0 then 1.
            for (var i = width - 1; i >= 0; i--)
                _bits.Add((int)((value >> i) & 1));
            return this;
        }

        public SpyStream Transition(EMp007TransitionName name, long date, int sender = 0)
        {
            return Put((int)EMp007Header.Contactless, 2).Put(sender, 1).Put((int)EMp007FrameTypeEvent.Transition, 1)
                .Put((int)name, 8).Put(date, 40);
        }

        public SpyStream Character(byte character, int sender = 0)
        {
            return Put((int)EMp007Header.Contactless, 2).Put(sender, 1).Put((int)EMp007FrameTypeEvent.Character, 1)
                .Put(character, 8).Put(1, 1);
        }

        public SpyStream EndFrame(EMp007StartEndFrameType type, long value = 0)
        {
            // The 3-bit type comes first, because end-frame records follow a StartEndFrame
            // transition with no header.
            Put((int)type, 3);
            switch (type)
            {
                case EMp007StartEndFrameType.AverageEgt:
                case EMp007StartEndFrameType.SofDuration:
                case EMp007StartEndFrameType.EofDuration:
                    // Duration types carry 14 bits, FrameTypeAndBitRate carries 2 bits of frame
                    // type plus 3 zero bits, EndEndFrame carries nothing, and other types carry a
                    // 40-bit value.
                    return Put(value, 14);
                case EMp007StartEndFrameType.FrameTypeAndBitRate:
                    return Put(value, 2).Put(0, 3);
                case EMp007StartEndFrameType.EndEndFrame:
                    return this;
                default:
                    return Put(value, 40);
            }
        }

        public SpyStream Contact(EMp007ContactInterface contactInterface, int sender, EMp007FrameTypeEvent type)
        {
            // Five bits: a 2-bit header, then the interface, sender and frame-type bits.
            return Put((int)EMp007Header.Contact, 2).Put((int)contactInterface, 1).Put(sender, 1).Put((int)type, 1);
        }

        public SpyStream IsoTransition(EMp007IsoTransitionName name, long date)
        {
            return Contact(EMp007ContactInterface.Iso, 0, EMp007FrameTypeEvent.Transition).Put((int)name, 4).Put(date, 40);
        }

        public SpyStream IsoCharacter(byte character, long duration, int sender = 0)
        {
            return Contact(EMp007ContactInterface.Iso, sender, EMp007FrameTypeEvent.Character).Put(character, 8).Put(1, 1)
                .Put(duration, 20);
        }

        public SpyStream SwpTransition(EMp007SwpTransitionName name, long date)
        {
            return Contact(EMp007ContactInterface.Swp, 0, EMp007FrameTypeEvent.Transition).Put((int)name, 4).Put(date, 40);
        }

        public SpyStream SwpCharacter(byte character, long endOffset)
        {
            // Unlike IsoCharacter, no parity bit is written. The 20-bit field is an offset from
            // the SWP SOF date.
            return Contact(EMp007ContactInterface.Swp, 0, EMp007FrameTypeEvent.Character).Put(character, 8).Put(endOffset, 20);
        }

        public SpyStream EndOfFile(int padding = 0)
        {
            Put((int)EMp007Header.Control, 2).Put((int)EMp007ControlType.EndOfFile, 4);
            // Pads to the next byte boundary with the low bits of padding. After 13 bits the width
            // is (8 − 5) % 8 = 3; at a boundary it is 0.
            return Put(padding, (8 - _bits.Count % 8) % 8);
        }

        /// <summary>
        /// One MPLog record as Mp007InStreamFactory writes it: two code bytes, then the low 6 bytes
        /// of the date.
        /// </summary>
        public static byte[] Record(int code, int code2, long date)
        {
            // Take(6) keeps the low six bytes only where BitConverter is little-endian, as on
            // common platforms.
            return new[] { (byte)code, (byte)code2 }.Concat(BitConverter.GetBytes(date).Take(6)).ToArray();
        }

        public static byte[] Records(params byte[][] records)
        {
            return records.SelectMany(r => r).ToArray();
        }

        public List<byte> ToBytes()
        {
            // Zero bits fill the last byte, then each group of 8 bits is folded MSB first; for
            // example, bits 1, 0, 1 become 0xA0.
            var bits = _bits.Concat(Enumerable.Repeat(0, (8 - _bits.Count % 8) % 8)).ToList();
            return Enumerable.Range(0, bits.Count / 8)
                .Select(i => (byte)bits.Skip(i * 8).Take(8).Aggregate(0, (b, bit) => (b << 1) | bit)).ToList();
        }
    }
}
