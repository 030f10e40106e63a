/*
 * Accumulates incoming serial log text and cuts it into segments at the earliest of three points:
 * a line break, the start of a filter-term marker, or the MaxSegmentLength character limit. Append
 * adds text and returns only the segments whose end is already known, leaving an unterminated tail
 * buffered for the next call. Flush emits that tail as a final segment without marker splitting.
 * The buffer is the only state and no locking is done here. ParseFilterTerms and MatchesFilter are
 * static helpers that turn user filter text into terms and test a line against them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TallaNor.Services
{
    public sealed class SerialLogSegmenter
    {
        /// <summary>
        /// Hard cap for text with no line break or marker: once the buffer holds at least this many
        /// characters, the first 65536 are cut off as one segment.
        /// </summary>
        public const int MaxSegmentLength = 65536;

        /// <summary>
        /// Between Append calls this holds only text with no line break and no pending marker
        /// boundary, shorter than MaxSegmentLength.
        /// </summary>
        private readonly StringBuilder _buffer = new StringBuilder();

        public IEnumerable<string> Append(string text, IEnumerable<string> filterTerms)
        {
            if (!string.IsNullOrEmpty(text))
                _buffer.Append(text);

            return Drain(NormalizeTerms(filterTerms), force: false);
        }

        public IEnumerable<string> Flush()
        {
            // An empty term list disables marker boundaries, and with force set, text that has no
            // boundary is returned as one last segment, so the buffer ends empty.
            return Drain(new string[0], force: true);
        }

        public void Clear()
        {
            _buffer.Clear();
        }

        public static string[] ParseFilterTerms(string filterText)
        {
            // For example "ENV, boot；env" yields ["ENV", "boot"], since case-insensitive
            // duplicates keep only their first spelling.
            return (filterText ?? string.Empty)
                .Split(new[] { '、', ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => item.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public static bool MatchesFilter(string content, IEnumerable<string> filterTerms)
        {
            string[] terms = NormalizeTerms(filterTerms);
            // No usable terms means no filtering, so every line matches, including null content.
            if (terms.Length == 0)
                return true;

            string value = content ?? string.Empty;
            return terms.Any(term => value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private IEnumerable<string> Drain(string[] filterTerms, bool force)
        {
            var completed = new List<string>();

            // Each pass cuts one segment off the front; without force the loop stops as soon as no
            // boundary is known yet.
            while (_buffer.Length > 0)
            {
                string current = _buffer.ToString();

                int lineBreakIndex;
                int lineBreakLength;
                FindLineBreak(current, out lineBreakIndex, out lineBreakLength);

                int markerBoundary = FindMarkerBoundary(current, filterTerms);
                int maxBoundary = current.Length >= MaxSegmentLength ? MaxSegmentLength : -1;

                // The earliest non-negative candidate wins: for "ab\nENV" with term "ENV", the
                // break at 2 precedes the marker at 3, so "ab" is cut first.
                int boundary = FirstBoundary(lineBreakIndex, markerBoundary, maxBoundary);
                if (boundary < 0)
                {
                    if (!force)
                        break;

                    boundary = current.Length;
                }

                string segment = current.Substring(0, boundary);
                int removeLength = boundary;
                // Only a line-break cut consumes its terminator (1 character, or 2 for CRLF);
                // marker and length cuts leave the next character as the start of the next
                // segment.
                if (boundary == lineBreakIndex)
                    removeLength += lineBreakLength;

                // Guard so every pass shrinks the buffer; a zero-length removal would otherwise
                // repeat forever.
                if (removeLength <= 0)
                    break;

                _buffer.Remove(0, removeLength);

                // A break at index 0, such as the LF of a CRLF split across two Append calls, is
                // removed but yields an empty segment, which is dropped.
                if (segment.Length > 0)
                    completed.Add(segment);
            }

            return completed;
        }

        /// <summary>
        /// Example with term "ENV": "xENV" gives 1, "ENV aENV b" gives 5, and "ENV a" gives -1.
        /// </summary>
        private static int FindMarkerBoundary(string text, string[] terms)
        {
            if (string.IsNullOrEmpty(text) || terms.Length == 0)
                return -1;

            int firstIndex;
            int firstLength;
            FindNextMarker(text, terms, 0, out firstIndex, out firstLength);
            if (firstIndex < 0)
                return -1;

            // A boundary is reported exactly once. Scan for the next marker after skipping
            // the current marker so one environment line is not emitted repeatedly.
            if (firstIndex > 0)
                return firstIndex;

            int secondIndex;
            int secondLength;
            FindNextMarker(text, terms, Math.Max(1, firstLength), out secondIndex, out secondLength);
            return secondIndex;
        }

        /// <summary>
        /// When two terms start at the same index the longer one wins, so with "ENV" and "ENV_A" a
        /// match of "ENV_A" reports length 5.
        /// </summary>
        private static void FindNextMarker(
            string text,
            string[] terms,
            int startIndex,
            out int matchIndex,
            out int matchLength)
        {
            matchIndex = -1;
            matchLength = 0;

            foreach (string term in terms)
            {
                int index = text.IndexOf(term, startIndex, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                    continue;

                if (matchIndex < 0 || index < matchIndex || (index == matchIndex && term.Length > matchLength))
                {
                    matchIndex = index;
                    matchLength = term.Length;
                }
            }
        }

        private static void FindLineBreak(string text, out int lineBreakIndex, out int lineBreakLength)
        {
            int cr = text.IndexOf('\r');
            int lf = text.IndexOf('\n');

            if (cr < 0)
                lineBreakIndex = lf;
            else if (lf < 0)
                lineBreakIndex = cr;
            else
                lineBreakIndex = Math.Min(cr, lf);

            lineBreakLength = 0;
            if (lineBreakIndex >= 0)
            {
                lineBreakLength = 1;
                if (text[lineBreakIndex] == '\r' &&
                    lineBreakIndex + 1 < text.Length &&
                    text[lineBreakIndex + 1] == '\n')
                {
                    lineBreakLength = 2;
                }
            }
        }

        /// <summary>
        /// Returns -1 when every candidate is -1, meaning absent.
        /// </summary>
        private static int FirstBoundary(params int[] values)
        {
            int first = -1;
            foreach (int value in values)
            {
                if (value < 0)
                    continue;

                if (first < 0 || value < first)
                    first = value;
            }
            return first;
        }

        private static string[] NormalizeTerms(IEnumerable<string> terms)
        {
            return (terms ?? Enumerable.Empty<string>())
                .Where(term => !string.IsNullOrWhiteSpace(term))
                .Select(term => term.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
