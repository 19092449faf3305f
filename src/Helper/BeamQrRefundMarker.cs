/*
 * Stores per-charge refund state as tab-separated lines: a mark time in milliseconds, optionally
 * followed by a refund ID or the REFUNDED token, with at most 200 entries. Mark records an
 * uncertain refund, SetRefundId attaches an ID to an existing entry, SetRefunded confirms it, and
 * Clear drops it. The query methods read the same cached list. Each public member holds one lock
 * and loads the file lazily, and every change to the list rewrites the whole file through Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace solbeto.Helper
{
    /// <summary>
    /// ทะเบียน chargeId ที่ผลการคืนเงินยังไม่แน่นอน เก็บลงไฟล์ทีละบรรทัด:
    ///   `{chargeId}\t{atMs}` — mark ไว้ตอนผลการคืนเงินไม่แน่นอน
    ///   `{chargeId}\t{atMs}\t{refundId}` — มี refund_id แล้ว
    ///   `{chargeId}\t{atMs}\tREFUNDED` — ยืนยันคืนเงินแล้ว
    /// </summary>
    public class BeamQrRefundMarker
    {
        /// <summary>
        /// Only Mark and SetRefunded add entries. Each trims the oldest entries past this count
        /// before saving.
        /// </summary>
        private const int MaxEntries = 200;
        private const char Separator = '\t';
        /// <summary>
        /// Stored in the same third column as a refund ID. RefundIdOf hides it, and IsRefunded
        /// tests for it.
        /// </summary>
        private const string RefundedMark = "REFUNDED";

        private static readonly BeamQrRefundMarker _instance = new BeamQrRefundMarker(
            new BeamQrLineFile(BeamQrLineFile.DefaultPath("beam-qr-refund-unknown.txt")));

        public static BeamQrRefundMarker Instance { get { return _instance; } }

        private readonly object _gate = new object();
        private readonly BeamQrLineFile _file;
        /// <summary>
        /// Null until the first Load. Kept in insertion order, oldest first, so trimming from index
        /// 0 drops the oldest.
        /// </summary>
        private List<Entry> _entries;

        public BeamQrRefundMarker(BeamQrLineFile file)
        {
            _file = file;
        }

        /// <summary>atMs ของ entry หรือ null ถ้าไม่มี</summary>
        public long? MarkedAt(string chargeId)
        {
            if (string.IsNullOrWhiteSpace(chargeId))
            {
                return null;
            }
            lock (_gate)
            {
                var id = chargeId.Trim();
                // Returns the time of the first entry with the trimmed ID, whatever its refund
                // state.
                foreach (var entry in Load())
                {
                    if (entry.ChargeId == id)
                    {
                        return entry.AtMs;
                    }
                }
                return null;
            }
        }

        /// <summary>refund_id ที่เก็บไว้กับ entry หรือ null</summary>
        public string RefundIdOf(string chargeId)
        {
            if (string.IsNullOrWhiteSpace(chargeId))
            {
                return null;
            }
            lock (_gate)
            {
                var id = chargeId.Trim();
                foreach (var entry in Load())
                {
                    if (entry.ChargeId == id)
                    {
                        // An empty third column or the REFUNDED token both give null, so only a
                        // real refund ID is returned.
                        return string.IsNullOrEmpty(entry.RefundId) || entry.RefundId == RefundedMark ? null : entry.RefundId;
                    }
                }
                return null;
            }
        }

        /// <summary>ว่า entry นี้ "ยืนยัน refund แล้ว"</summary>
        public bool IsRefunded(string chargeId)
        {
            if (string.IsNullOrWhiteSpace(chargeId))
            {
                return false;
            }
            lock (_gate)
            {
                var id = chargeId.Trim();
                var entry = Load().Find(e => e.ChargeId == id);
                // True only for the exact token. A plain mark or a stored refund ID gives false.
                return entry != null && entry.RefundId == RefundedMark;
            }
        }

        /// <summary>ยืนยัน refund แล้ว — เขียน {chargeId}, atMs, REFUNDED</summary>
        public void SetRefunded(string chargeId, long nowMs)
        {
            if (string.IsNullOrWhiteSpace(chargeId))
            {
                return;
            }
            lock (_gate)
            {
                var id = chargeId.Trim();
                var entries = Load();
                // Any older entry is replaced and the new one appended, so a confirmed charge
                // moves to the newest end with the given time.
                entries.RemoveAll(e => e.ChargeId == id);
                entries.Add(new Entry { ChargeId = id, AtMs = nowMs, RefundId = RefundedMark });
                while (entries.Count > MaxEntries)
                {
                    entries.RemoveAt(0);
                }
                Save(entries);
            }
        }

        /// <summary>อัปเดต refund_id ของ entry (ถ้ามี) โดยไม่แตะ atMs</summary>
        public void SetRefundId(string chargeId, string refundId)
        {
            if (string.IsNullOrWhiteSpace(chargeId) || string.IsNullOrWhiteSpace(refundId))
            {
                return;
            }
            lock (_gate)
            {
                var id = chargeId.Trim();
                var entries = Load();
                var entry = entries.Find(e => e.ChargeId == id);
                // Unknown charges are ignored, so an ID can only be attached to an entry made by
                // Mark or SetRefunded.
                if (entry == null)
                {
                    return;
                }
                // On a confirmed entry, this replaces the REFUNDED token with the refund ID.
                entry.RefundId = refundId.Trim();
                Save(entries);
            }
        }

        public void Mark(string chargeId, long nowMs)
        {
            if (string.IsNullOrWhiteSpace(chargeId))
            {
                return;
            }
            lock (_gate)
            {
                var id = chargeId.Trim();
                var entries = Load();
                entries.RemoveAll(e => e.ChargeId == id);
                // A fresh mark has no third field. Marking again therefore discards any stored
                // refund ID or REFUNDED state and resets the time.
                entries.Add(new Entry { ChargeId = id, AtMs = nowMs });
                while (entries.Count > MaxEntries)
                {
                    entries.RemoveAt(0);
                }
                Save(entries);
            }
        }

        public void Clear(string chargeId)
        {
            if (string.IsNullOrWhiteSpace(chargeId))
            {
                return;
            }
            lock (_gate)
            {
                var id = chargeId.Trim();
                var entries = Load();
                // Writes the file only when something was actually removed.
                if (entries.RemoveAll(e => e.ChargeId == id) > 0)
                {
                    Save(entries);
                }
            }
        }

        private List<Entry> Load()
        {
            // A file that could not be read is read again on the next call.
            if (_entries != null && !_file.Unreadable)
            {
                return _entries;
            }
            var entries = new List<Entry>();
            foreach (var line in _file.Read())
            {
                var parts = line.Split(Separator);
                // Keeps lines with 2 or 3 tab-separated fields and an integer time; other lines
                // are skipped and disappear at the next Save. For example, "abc\t5\tREFUNDED"
                // loads as a confirmed entry for abc at time 5.
                if (parts.Length == 2 || parts.Length == 3)
                {
                    if (long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var at))
                    {
                        entries.Add(new Entry { ChargeId = parts[0], AtMs = at, RefundId = parts.Length == 3 ? parts[2] : null });
                    }
                }
            }
            _entries = entries;
            return entries;
        }

        private void Save(List<Entry> entries)
        {
            var lines = new List<string>(entries.Count);
            foreach (var entry in entries)
            {
                // The time is written with the invariant culture to match the invariant parse in
                // Load. An entry without a refund ID gets only two fields.
                var line = entry.ChargeId + Separator + entry.AtMs.ToString(CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(entry.RefundId))
                {
                    line += Separator + entry.RefundId;
                }
                lines.Add(line);
            }
            _file.Write(lines);
        }

        /// <summary>
        /// Mutable, so SetRefundId can change an entry in place before saving the same list.
        /// </summary>
        private class Entry
        {
            public string ChargeId;
            public long AtMs;
            public string RefundId;
        }
    }
}
