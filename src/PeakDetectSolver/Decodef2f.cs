using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PeakDetectSolver
{
    /// <summary>
    /// Decodes the F2F (Aiken biphase) record of a magnetic stripe track
    /// </summary>
    public class Decodef2f
    {
        // a peak passes this share of the largest magnitude in the record
        private const double PeakShare = 0.3;
        // an interval shorter than this share of the bit period is half of a 1
        private const double HalfBitShare = 0.75;

        private int dataBits;
        private bool oddParity;
        private int startSentinel;
        private int endSentinel;
        private int charOffset;

        /// <summary>
        /// Decodes one channel's record
        /// </summary>
        /// <param name="start">where the record begins in the whole capture: the file already begins there</param>
        /// <param name="name">the channel's file, one sample a line</param>
        /// <param name="code">the track's code format</param>
        /// <param name="direction">Forward, or Reverse for a card swiped the other way</param>
        /// <returns>the characters between the sentinels, or a text that begins with "ERROR"</returns>
        public string Decoding(int start, string name, CodeFormat code, ReadingDirection direction)
        {
            // The format is set on every call, so the fields always match this call's code.
            SetFormat(code);

            List<float> samples = new List<float>();
            try
            {
                // Lines that don't parse are skipped. A read failure becomes ERROR text, which the
                // Auto direction treats as a failed attempt.
                foreach (string line in File.ReadLines(name))
                {
                    float data;
                    if (float.TryParse(line, out data))
                    {
                        samples.Add(data);
                    }
                }
            }
            catch (Exception e)
            {
                return "ERROR: cannot read " + name + ": " + e.Message;
            }

            List<int> peaks = DetectPeaks(samples);
            // Five peaks give the four intervals that ToBits needs to seed the period.
            if (peaks.Count < 5)
            {
                return "ERROR: no signal";
            }

            List<int> intervals = new List<int>();
            for (int i = 1; i < peaks.Count; i++)
            {
                intervals.Add(peaks[i] - peaks[i - 1]);
            }
            if (direction == ReadingDirection.Reverse)
            {
                // Reversing the intervals reverses the bit order, so a reverse swipe reads like a
                // forward one.
                intervals.Reverse();
            }

            return ReadTrack(ToBits(intervals));
        }

        private void SetFormat(CodeFormat code)
        {
            switch (code)
            {
                case CodeFormat.Form1:
                    // Form1 uses seven bits per character. For example, value 0x21 plus 0x20 gives
                    // 'A'.
                    dataBits = 6; oddParity = true; startSentinel = 0x05; endSentinel = 0x1F; charOffset = 0x20;
                    break;
                case CodeFormat.Form4:
                    // The same value marks both ends, parity is even, and values are used without
                    // an offset.
                    dataBits = 7; oddParity = false; startSentinel = 0x7F; endSentinel = 0x7F; charOffset = 0;
                    break;
                default:
                    // Five bits per character. For example, value 3 plus 0x30 gives '3'.
                    dataBits = 4; oddParity = true; startSentinel = 0x0B; endSentinel = 0x0F; charOffset = 0x30;
                    break;
            }
        }

        /// <summary>
        /// Flux changes: the extreme sample of each run of one sign beyond the threshold,
        /// runs of the sign of the last peak joined to it, so that the peaks alternate in sign
        /// </summary>
        private List<int> DetectPeaks(List<float> samples)
        {
            float max = 0;
            foreach (float s in samples)
            {
                max = Math.Max(max, Math.Abs(s));
            }
            // For example, a largest magnitude of 2.0 gives a threshold of 0.6.
            double threshold = max * PeakShare;

            List<int> peaks = new List<int>();
            int sign = 0;
            for (int i = 0; i < samples.Count; i++)
            {
                if (Math.Abs(samples[i]) <= threshold)
                {
                    continue;
                }
                // sign starts at 0, so the first sample beyond the threshold always opens a peak.
                if (Math.Sign(samples[i]) != sign)
                {
                    sign = Math.Sign(samples[i]);
                    peaks.Add(i);
                }
                else if (Math.Abs(samples[i]) > Math.Abs(samples[peaks[peaks.Count - 1]]))
                {
                    // Same-sign runs, even when separated by quiet samples, keep only their
                    // largest sample.
                    peaks[peaks.Count - 1] = i;
                }
            }
            return peaks;
        }

        /// <summary>
        /// Bits from the intervals between peaks: one interval of about the bit period is a 0,
        /// two of about half of it are a 1; the period starts from the leading zeros and follows the swipe
        /// </summary>
        private List<int> ToBits(List<int> intervals)
        {
            // The first four intervals are taken as zeros. For example, 20, 21, 19 and 20 seed a
            // period of 20.
            double period = (intervals[0] + intervals[1] + intervals[2] + intervals[3]) / 4.0;
            List<int> bits = new List<int>();
            for (int i = 0; i < intervals.Count; i++)
            {
                int length = intervals[i];
                // With a period of 20 the cut is 15, so an interval of 10 is half of a 1 and is
                // joined with the next.
                if (length >= period * HalfBitShare)
                {
                    bits.Add(0);
                }
                else if (i + 1 < intervals.Count)
                {
                    bits.Add(1);
                    length += intervals[++i];
                }
                else
                {
                    // A lone short interval at the end is dropped.
                    break;
                }
                // The period follows the swipe speed as 3/4 old plus 1/4 new. For example, 20 and
                // 24 give 21.
                period = (period * 3 + length) / 4;
            }
            return bits;
        }

        /// <summary>
        /// Characters, least significant bit first and then the parity bit, from the start sentinel
        /// to the end sentinel, checked by their parity and the LRC character
        /// </summary>
        private string ReadTrack(List<int> bits)
        {
            int size = dataBits + 1;
            int pos = 0;
            // The scan moves one bit at a time until it finds a parity-correct start sentinel.
            while (pos + size <= bits.Count && !(ParityOk(bits, pos) && Value(bits, pos) == startSentinel))
            {
                pos++;
            }
            if (pos + size > bits.Count)
            {
                return "ERROR: no start sentinel";
            }

            // The LRC is the XOR of the values from the start sentinel through the end sentinel.
            // Parity bits are excluded.
            int lrc = startSentinel;
            StringBuilder text = new StringBuilder();
            for (pos += size; pos + size <= bits.Count; pos += size)
            {
                if (!ParityOk(bits, pos))
                {
                    // The character number counts from 1.
                    return "ERROR: parity error at character " + (text.Length + 1);
                }
                int value = Value(bits, pos);
                lrc ^= value;
                if (value == endSentinel)
                {
                    pos += size;
                    if (pos + size > bits.Count || !ParityOk(bits, pos) || Value(bits, pos) != lrc)
                    {
                        return "ERROR: wrong LRC";
                    }
                    return text.ToString();
                }
                // Sentinels and the LRC character are never added to the text.
                text.Append((char)(value + charOffset));
            }
            return "ERROR: no end sentinel";
        }

        private int Value(List<int> bits, int pos)
        {
            int value = 0;
            for (int k = 0; k < dataBits; k++)
            {
                // Bits are least significant first. For example, 1,0,1,0 gives 5.
                value |= bits[pos + k] << k;
            }
            return value;
        }

        private bool ParityOk(List<int> bits, int pos)
        {
            int ones = 0;
            for (int k = 0; k <= dataBits; k++)
            {
                ones += bits[pos + k];
            }
            // The count covers the data bits and the parity bit.
            return (ones % 2 == 1) == oddParity;
        }
    }
}
