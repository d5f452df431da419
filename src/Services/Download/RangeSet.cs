/*
 * Tracks a set of byte ranges as two parallel lists of starts and ends. The lists are kept sorted
 * and disjoint, and touching ranges are merged. Add and Remove preserve that shape. The queries
 * Covers, FirstGap and Gaps rely on it to scan in order and stop early. ToPairs exports the ranges
 * as [start, end] arrays.
 */
using System;
using System.Collections.Generic;

namespace PrineTo.Services.Download
{
    /// <summary>Множество байтовых диапазонов с полуоткрытыми границами [start, end) и без пересечений.</summary>
    internal sealed class RangeSet
    {
        /// <summary>
        /// _s[i] and _e[i] together form range i, so every change must touch both lists at the same
        /// index.
        /// </summary>
        private readonly List<long> _s = new List<long>();
        private readonly List<long> _e = new List<long>();

        public int Count { get { return _s.Count; } }
        public bool IsEmpty { get { return _s.Count == 0; } }
        public long Total
        {
            get { long t = 0; for (int i = 0; i < _s.Count; i++) t += _e[i] - _s[i]; return t; }
        }

        public void Clear() { _s.Clear(); _e.Clear(); }

        public RangeSet Clone()
        {
            var c = new RangeSet();
            c._s.AddRange(_s); c._e.AddRange(_e);
            return c;
        }

        /// <summary>Добавить диапазон, сливая с пересекающимися и соседними.</summary>
        public void Add(long start, long end)
        {
            if (end <= start) return;
            int lo = 0, hi = _s.Count;
            // The binary search finds the first range whose end reaches start. A range ending
            // exactly at start qualifies, which is what merges touching ranges.
            while (lo < hi) { int m = (lo + hi) >> 1; if (_e[m] < start) lo = m + 1; else hi = m; }
            int i = lo; long s = start, e = end;
            // Absorbs every following range that starts at or before end. Example:
            // {[0,10),[20,30)} plus [10,20) gives lo=0, absorbs both ranges and leaves a single
            // [0,30).
            while (i < _s.Count && _s[i] <= end)
            {
                if (_s[i] < s) s = _s[i];
                if (_e[i] > e) e = _e[i];
                i++;
            }
            if (i > lo) { _s.RemoveRange(lo, i - lo); _e.RemoveRange(lo, i - lo); }
            _s.Insert(lo, s); _e.Insert(lo, e);
        }

        public void AddAll(RangeSet other)
        {
            for (int i = 0; i < other._s.Count; i++) Add(other._s[i], other._e[i]);
        }

        /// <summary>Убрать диапазон из множества.</summary>
        public void Remove(long start, long end)
        {
            if (end <= start) return;
            for (int i = 0; i < _s.Count; i++)
            {
                long s = _s[i], e = _e[i];
                if (e <= start) continue;
                if (s >= end) break;
                // The removed piece lies strictly inside range i, so that range splits in two and
                // no later range can be affected. Example: removing [40,60) from [0,100) leaves
                // [0,40) and [60,100).
                if (s < start && e > end)
                {
                    _e[i] = start; _s.Insert(i + 1, end); _e.Insert(i + 1, e);
                    return;
                }
                // A range sticking out on the left is cut to end at start, and later ranges may
                // still overlap. A range sticking out on the right is trimmed to begin at end, and
                // nothing after it can overlap. A range lying fully inside is deleted, and i steps
                // back to revisit the shifted index.
                if (s < start) { _e[i] = start; continue; }
                if (e > end) { _s[i] = end; return; }
                _s.RemoveAt(i); _e.RemoveAt(i); i--;
            }
        }

        public void RemoveAll(RangeSet other)
        {
            for (int i = 0; i < other._s.Count; i++) Remove(other._s[i], other._e[i]);
        }

        public bool Covers(long start, long end)
        {
            if (end <= start) return true;
            // A single stored range must hold the whole span. That is enough because Add never
            // leaves two touching ranges. An empty span always counts as covered.
            for (int i = 0; i < _s.Count; i++)
                if (_s[i] <= start && _e[i] >= end) return true;
            return false;
        }

        /// <summary>Первый ещё не покрытый байт с позиции from, границы ограничены limit.</summary>
        public long FirstGap(long from, long limit)
        {
            // Example: with {[0,10),[15,20)}, FirstGap(5,100) is 10 and FirstGap(12,100) is 12.
            // The result never exceeds limit.
            long pos = from;
            for (int i = 0; i < _s.Count; i++)
            {
                if (_e[i] <= pos) continue;
                if (_s[i] > pos) break;
                pos = _e[i];
                if (pos >= limit) return limit;
            }
            return pos >= limit ? limit : pos;
        }

        /// <summary>Незакрытые куски отрезка [start, end).</summary>
        public List<KeyValuePair<long, long>> Gaps(long start, long end)
        {
            var r = new List<KeyValuePair<long, long>>();
            long pos = start;
            // Example: {[10,20)} with Gaps(0,30) gives [0,10) and [20,30); with an empty set the
            // whole [start,end) is one gap.
            for (int i = 0; i < _s.Count && pos < end; i++)
            {
                if (_e[i] <= pos) continue;
                if (_s[i] >= end) break;
                if (_s[i] > pos) r.Add(new KeyValuePair<long, long>(pos, Math.Min(_s[i], end)));
                if (_e[i] > pos) pos = _e[i];
            }
            if (pos < end) r.Add(new KeyValuePair<long, long>(pos, end));
            return r;
        }

        /// <summary>Сколько байт множества попадает в отрезок [start, end).</summary>
        public long CoveredIn(long start, long end)
        {
            long covered = 0;
            for (int i = 0; i < _s.Count; i++)
            {
                // Every range is scanned with no early exit, and only the overlapping parts are
                // summed.
                var overlapStart = Math.Max(_s[i], start);
                var overlapEnd = Math.Min(_e[i], end);
                if (overlapEnd > overlapStart) covered += overlapEnd - overlapStart;
            }
            return covered;
        }

        public List<long[]> ToPairs()
        {
            var r = new List<long[]>(_s.Count);
            for (int i = 0; i < _s.Count; i++) r.Add(new long[] { _s[i], _e[i] });
            return r;
        }

        public override string ToString()
        {
            var parts = new List<string>();
            // Lists at most 8 ranges, followed by a count of the rest.
            for (int i = 0; i < _s.Count && i < 8; i++) parts.Add(_s[i] + "-" + _e[i]);
            if (_s.Count > 8) parts.Add("…+" + (_s.Count - 8));
            return string.Join(",", parts);
        }
    }
}
