/*
 * Tests Decodef2f round trips: F2fRecord builds a track's bits, turns them into an F2F waveform in
 * a temporary file, and the decoded text or error is compared.
 */
using System;
using Xunit;
using PeakDetectSolver;

namespace PeakDetectSolver.Tests
{
    public class Decodef2fTests
    {
        [Theory]
        [InlineData(CodeFormat.Form1, "WAVEFORM LAB 01")]
        [InlineData(CodeFormat.Form2, "4929123456789=12")]
        [InlineData(CodeFormat.Form3, "0123456789")]
        [InlineData(CodeFormat.Form4, "Jis2 Card")]
        public void EachFormatDecodesForward(CodeFormat code, string text)
        {
            float[] samples = F2fRecord.Samples(F2fRecord.Bits(text, code));

            Assert.Equal(text, F2fRecord.Decode(samples, code, ReadingDirection.Forward));
        }

        [Fact]
        public void ReversedSwipeDecodesOnlyWithReverse()
        {
            float[] samples = F2fRecord.Samples(F2fRecord.Bits("4929123456789=12", CodeFormat.Form2));
            // Reversed samples give reversed intervals, which Reverse turns back; Forward reads
            // them as they stand and finds no valid record.
            Array.Reverse(samples);

            Assert.Equal("4929123456789=12", F2fRecord.Decode(samples, CodeFormat.Form2, ReadingDirection.Reverse));
            Assert.StartsWith("ERROR", F2fRecord.Decode(samples, CodeFormat.Form2, ReadingDirection.Forward));
        }

        [Fact]
        public void DriftingSwipeSpeedStillDecodes()
        {
            // With drift 0.6 the bit period grows from 20 to about 32 samples, and the decoder
            // follows it by moving its estimate a quarter of the way each bit.
            float[] samples = F2fRecord.Samples(F2fRecord.Bits("WAVEFORM LAB 01", CodeFormat.Form1), 0.6);

            Assert.Equal("WAVEFORM LAB 01", F2fRecord.Decode(samples, CodeFormat.Form1, ReadingDirection.Forward));
        }

        [Fact]
        public void FaultyRecordsGiveError()
        {
            var flipped = F2fRecord.Bits("0123456789", CodeFormat.Form2);
            // 20 leading zeros plus three 5-bit values, then +1, flips data bit 1 of '2', the
            // third character.
            flipped[20 + 5 * 3 + 1] ^= 1;
            // The flipped LRC gets parity from its new value, so only the LRC comparison fails.
            float[] wrongLrc = F2fRecord.Samples(F2fRecord.Bits("0123456789", CodeFormat.Form2, 0x01));

            Assert.Equal("ERROR: parity error at character 3", F2fRecord.Decode(F2fRecord.Samples(flipped), CodeFormat.Form2, ReadingDirection.Forward));
            Assert.Equal("ERROR: wrong LRC", F2fRecord.Decode(wrongLrc, CodeFormat.Form2, ReadingDirection.Forward));
            // All-zero samples make the threshold 0, so no peak is found.
            Assert.Equal("ERROR: no signal", F2fRecord.Decode(new float[1000], CodeFormat.Form2, ReadingDirection.Forward));
            Assert.StartsWith("ERROR: cannot read", new Decodef2f().Decoding(0, "missing.csv", CodeFormat.Form2, ReadingDirection.Forward));
        }
    }
}
