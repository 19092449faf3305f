using System.Threading;

namespace solbeto.Helper
{
    /// <summary>
    /// Fences logout-cleared web state off against late restore installs.
    ///
    /// * <b>Generation.</b> A caller snapshots <see cref="Generation"/> before
    ///   awaiting a script and installs only while it is unchanged; every
    ///   <see cref="BeginClear"/> bumps it (<see cref="IsCurrent"/>).
    /// * <b>Suppression.</b> Between <see cref="BeginClear"/> and
    ///   <see cref="NewSessionStarted"/> nothing counts as current.
    /// </summary>
    public sealed class WebStorageMirrorGate
    {
        private int _generation;
        /// <summary>
        /// Volatile so that a flag set on one thread is seen by readers on others without a lock.
        /// </summary>
        private volatile bool _suppressed;

        /// <summary>The generation a capture should snapshot before its awaited script.</summary>
        public int Generation => Volatile.Read(ref _generation);

        public bool IsSuppressed => _suppressed;

        /// <summary>
        /// Bumps the generation (invalidating every pending snapshot) and
        /// suppresses until a new session begins.
        /// </summary>
        public void BeginClear()
        {
            // A snapshot taken before this call never matches again, even after NewSessionStarted.
            Interlocked.Increment(ref _generation);
            _suppressed = true;
        }

        /// <summary>Ends the suppression started by <see cref="BeginClear"/>.</summary>
        public void NewSessionStarted()
        {
            // The generation is left unchanged, so snapshots taken before the clear stay stale.
            _suppressed = false;
        }

        /// <summary>
        /// True only if nothing cleared since the snapshot and no clear is in
        /// progress.
        /// </summary>
        public bool IsCurrent(int generation)
        {
            return !_suppressed && generation == Generation;
        }
    }
}
