using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PeakDetectSolver;

namespace PeakDetectSolver.Tests
{
    /// <summary>
    /// Makes channel records as AudioModuleView.DataWrite writes them, of a card swiped through the reader
    /// </summary>
    internal static class F2fRecord
    {
        /// <summary>
        /// The bits of a track: leading zeros, start sentinel, text, end sentinel, LRC (xor lrcError), trailing zeros
        /// </summary>
        public static List<int> Bits(string text, CodeFormat code, int lrcError = 0)
        {
            // Form1 characters have 6 data bits offset from 0x20, Form4 7 bits unoffset, the
            // others 4 bits offset from 0x30.
            int dataBits = code == CodeFormat.Form1 ? 6 : code == CodeFormat.Form4 ? 7 : 4;
            int offset = code == CodeFormat.Form1 ? 0x20 : code == CodeFormat.Form4 ? 0 : 0x30;
            int[] sentinels = code == CodeFormat.Form1 ? new[] { 0x05, 0x1F } : code == CodeFormat.Form4 ? new[] { 0x7F, 0x7F } : new[] { 0x0B, 0x0F };

            List<int> values = new List<int> { sentinels[0] };
            values.AddRange(text.Select(c => c - offset));
            values.Add(sentinels[1]);
            // The LRC xors every value including both sentinels, e.g. Form2 "0": 0x0B ^ 0x00 ^
            // 0x0F = 0x04.
            values.Add(values.Aggregate((a, b) => a ^ b) ^ lrcError);

            List<int> bits = new List<int>(new int[20]);
            foreach (int value in values)
            {
                // Data bits go least significant first.
                List<int> data = Enumerable.Range(0, dataBits).Select(k => (value >> k) & 1).ToList();
                bits.AddRange(data);
                // The parity bit makes each character's ones odd, or even for Form4.
                bits.Add((data.Sum() % 2 == 0) == (code != CodeFormat.Form4) ? 1 : 0);
            }
            bits.AddRange(new int[20]);
            return bits;
        }

        /// <summary>
        /// The bits as F2F peaks of alternating sign, three samples wide: a flux change at the start of each bit
        /// and in the middle of a 1; the bit period grows from 20 samples by the share drift along the swipe
        /// </summary>
        public static float[] Samples(List<int> bits, double drift = 0)
        {
            List<double> changes = new List<double>();
            // Starting at 10 keeps the first peak's sample at - 1 inside the array.
            double time = 10;
            for (int i = 0; i < bits.Count; i++)
            {
                // With drift 0.6 the last bit is about 20 * 1.6 = 32 samples long.
                double period = 20 * (1 + drift * i / bits.Count);
                changes.Add(time);
                if (bits[i] == 1)
                {
                    changes.Add(time + period / 2);
                }
                time += period;
            }
            // A closing flux change ends the last bit.
            changes.Add(time);

            // The 10 spare samples hold the last peak's at + 1 after rounding.
            float[] samples = new float[(int)time + 10];
            for (int i = 0; i < changes.Count; i++)
            {
                int at = (int)Math.Round(changes[i]);
                // Flux changes alternate in direction, so peaks alternate in sign.
                float sign = i % 2 == 0 ? 1 : -1;
                samples[at - 1] = 0.5f * sign;
                samples[at] = 0.9f * sign;
                samples[at + 1] = 0.5f * sign;
            }
            return samples;
        }

        /// <summary>
        /// Writes the samples to a channel file, one a line, and decodes it as F2fModuleView does
        /// </summary>
        public static string Decode(float[] samples, CodeFormat code, ReadingDirection direction)
        {
            string name = Path.GetTempFileName();
            try
            {
                File.WriteAllLines(name, samples.Select(s => s.ToString()));
                return new Decodef2f().Decoding(0, name, code, direction);
            }
            finally
            {
                // The temp file is deleted even if decoding throws.
                File.Delete(name);
            }
        }
    }
}
