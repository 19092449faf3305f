/*
 * Keeps a bounded, file-backed list of charge IDs that have been paid, so the same charge is not
 * accepted twice. It also holds an in-memory set of IDs reserved while a payment is underway. A
 * reservation lasts until Release, and MarkUsed writes the paid list without touching the
 * reservations. Every public member takes the same lock, and the paid list is read from the line
 * file once and then cached.
 */
using System;
using System.Collections.Generic;

namespace solbeto.Helper
{
    /// <summary>
    /// ทะเบียน chargeId ที่ชำระเงินแล้ว — กันการใช้ chargeId เดิมชำระซ้ำ
    /// เก็บรายการล่าสุดไม่เกิน Limit รายการลงไฟล์
    /// </summary>
    public class BeamQrPaidRegistry
    {
        /// <summary>
        /// Only the newest 50 paid IDs are kept. Once an ID falls off the front, IsUsed and
        /// TryReserve accept it again.
        /// </summary>
        public const int Limit = 50;

        private static readonly BeamQrPaidRegistry _instance = new BeamQrPaidRegistry(
            new BeamQrLineFile(BeamQrLineFile.DefaultPath("beam-qr-paid.txt")));

        public static BeamQrPaidRegistry Instance { get { return _instance; } }

        private readonly object _gate = new object();
        private readonly BeamQrLineFile _file;
        // การจองรายการที่กำลังชำระเงิน (ในหน่วยความจำ ไม่ลงไฟล์ — ดู TryReserve/Release)
        private readonly HashSet<string> _inFlight = new HashSet<string>();
        /// <summary>
        /// Ordered oldest to newest; null until the first Load.
        /// </summary>
        private List<string> _ids;

        public BeamQrPaidRegistry(BeamQrLineFile file)
        {
            _file = file;
        }

        /// <summary>
        /// Checks only the persisted list, not in-flight reservations. Blank IDs are never used,
        /// and IDs are trimmed and then compared case-sensitively.
        /// </summary>
        public bool IsUsed(string chargeId)
        {
            if (string.IsNullOrWhiteSpace(chargeId))
            {
                return false;
            }
            lock (_gate)
            {
                return Load().Contains(chargeId.Trim());
            }
        }

        /// <summary>
        /// จอง chargeId ระหว่างกำลังชำระเงิน — ถ้ามีรายการใดถูกจองหรือใช้ไปแล้ว คืน false และไม่จองเลย
        /// </summary>
        public bool TryReserve(IEnumerable<string> chargeIds)
        {
            // A null sequence counts as a successful reservation of nothing.
            if (chargeIds == null)
            {
                return true;
            }
            lock (_gate)
            {
                // IDs are collected first and added only after all of them pass, so a clash leaves
                // no partial reservation. For example, [A, B] with B already paid returns false
                // and A stays free. [A, A] succeeds and reserves A once.
                var tokens = new List<string>();
                foreach (var id in chargeIds)
                {
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        continue;
                    }
                    var trimmed = id.Trim();
                    if (_inFlight.Contains(trimmed) || Load().Contains(trimmed))
                    {
                        return false;
                    }
                    tokens.Add(trimmed);
                }
                foreach (var token in tokens)
                {
                    _inFlight.Add(token);
                }
                return true;
            }
        }

        /// <summary>ยกเลิกการจอง chargeId — จะจองใหม่ได้</summary>
        public void Release(IEnumerable<string> chargeIds)
        {
            if (chargeIds == null)
            {
                return;
            }
            lock (_gate)
            {
                foreach (var id in chargeIds)
                {
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        // Removing an ID that was never reserved does nothing.
                        _inFlight.Remove(id.Trim());
                    }
                }
            }
        }

        public void MarkUsed(IEnumerable<string> chargeIds)
        {
            if (chargeIds == null)
            {
                return;
            }
            lock (_gate)
            {
                var ids = Load();
                var changed = false;
                foreach (var raw in chargeIds)
                {
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        continue;
                    }
                    var id = raw.Trim();
                    // Remove then Add moves an existing ID to the end, so marking it again makes
                    // it the newest and the last to be trimmed. For example, [X, Y] marked with X
                    // becomes [Y, X].
                    ids.Remove(id);
                    ids.Add(id);
                    changed = true;
                }
                // Only input that is all blank leaves changed false, which skips the write.
                if (!changed)
                {
                    return;
                }
                // Drops from the front, the oldest end. For example, 51 entries lose the first one
                // before the file is written.
                while (ids.Count > Limit)
                {
                    ids.RemoveAt(0);
                }
                _file.Write(ids);
            }
        }

        /// <summary>
        /// Must be called with _gate held; every caller does so.
        /// </summary>
        private List<string> Load()
        {
            if (_ids == null || _file.Unreadable)
            {
                // The file is read once, then cached. MarkUsed changes this list in place before
                // writing it. A file that could not be read is read again on the next call.
                _ids = _file.Read();
            }
            return _ids;
        }
    }
}
