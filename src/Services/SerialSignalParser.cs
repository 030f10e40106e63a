/*
 * Turns serial text into numeric samples by buffering it and parsing each complete line, ended by
 * CR, LF or CRLF, as one to eight comma-separated numbers. Every valid row becomes a SignalSample
 * in the returned batch, and blank or non-numeric lines are skipped without error. Append returns
 * samples for lines completed by that chunk, and Flush also parses the unterminated remainder.
 * ParseLines runs a fresh parser over a whole list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TallaNor.Models;

namespace TallaNor.Services
{
    public sealed class SerialSignalParser
    {
        private const int MaxPendingCharacters = 1024 * 1024;
        private readonly StringBuilder _pending = new StringBuilder();

        public SignalParseBatch Append(string text)
        {
            SignalParseBatch result = new SignalParseBatch();
            if (!string.IsNullOrEmpty(text))
                _pending.Append(text);

            DrainCompleteLines(result);

            // A binary stream never emits a line ending, so keep continuous parsing
            // state bounded instead of accumulating garbage until an unrelated flush.
            if (_pending.Length > MaxPendingCharacters)
                _pending.Clear();

            return result;
        }

        public SignalParseBatch Flush()
        {
            SignalParseBatch result = new SignalParseBatch();
            // Complete lines go first, so the remainder parsed next is only the text after the
            // last line break.
            DrainCompleteLines(result);

            if (_pending.Length > 0)
            {
                ProcessLine(_pending.ToString(), result);
                _pending.Clear();
            }

            return result;
        }

        public void Clear()
        {
            _pending.Clear();
        }

        public static SignalParseBatch ParseLines(IEnumerable<string> lines)
        {
            SerialSignalParser parser = new SerialSignalParser();
            SignalParseBatch result = new SignalParseBatch();
            if (lines != null)
            {
                foreach (string line in lines)
                    Merge(result, parser.Append((line ?? string.Empty) + "\n"));
            }

            Merge(result, parser.Flush());
            return result;
        }

        private void DrainCompleteLines(SignalParseBatch result)
        {
            int lineStart = 0;
            for (int index = 0; index < _pending.Length; index++)
            {
                char ch = _pending[index];
                if (ch != '\r' && ch != '\n')
                    continue;

                ProcessLine(_pending.ToString(lineStart, index - lineStart), result);
                // CRLF counts as one break. A CR at the end of the buffer is still a break, and an
                // LF arriving in the next chunk then becomes an empty line that ProcessLine
                // ignores.
                if (ch == '\r' && index + 1 < _pending.Length && _pending[index + 1] == '\n')
                    index++;

                lineStart = index + 1;
            }

            // Only consumed lines are removed; the partial line after the last break stays for the
            // next call.
            if (lineStart > 0)
                _pending.Remove(0, lineStart);
        }

        private void ProcessLine(string line, SignalParseBatch result)
        {
            string trimmed = (line ?? string.Empty).Trim();
            if (trimmed.Length == 0)
                return;

            double[] values;
            if (!TryParseDataRow(trimmed, out values))
                return;

            result.Samples.Add(new SignalSample(values));
        }

        private static bool TryParseDataRow(string line, out double[] values)
        {
            values = null;
            string[] parts = (line ?? string.Empty).Split(',');
            // Rows with more than eight fields are rejected. For example, "1.5, -2e3" parses to
            // [1.5, -2000], while "1,,2" or "a,1" rejects the whole row.
            if (parts.Length < 1 || parts.Length > 8)
                return false;

            double[] parsed = new double[parts.Length];
            for (int index = 0; index < parsed.Length; index++)
            {
                string part = parts[index].Trim();
                if (part.Length == 0)
                    return false;

                // Invariant culture fixes '.' as the decimal separator, so "1,5" is two fields,
                // not 1.5.
                if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed[index]))
                    return false;

                // Texts that parse to NaN or infinity are rejected, so every stored value is
                // finite.
                if (double.IsNaN(parsed[index]) || double.IsInfinity(parsed[index]))
                    return false;
            }

            values = parsed;
            return true;
        }

        private static void Merge(SignalParseBatch target, SignalParseBatch source)
        {
            if (target == null || source == null)
                return;

            target.Samples.AddRange(source.Samples);
        }
    }
}
