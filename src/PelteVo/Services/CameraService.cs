using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Accord.Video.DirectShow;
using LibVLCSharp.Shared;
using OpenCvSharp;
using Size = OpenCvSharp.Size;

namespace PelteVo.Services
{
    /// <summary>Manages camera access via libVLC, OpenCV, and Accord.NET.</summary>
    public class CameraService : IDisposable
    {
        private readonly LibVLC _libVlc;
        private readonly Dictionary<string, CameraStream> _activeStreams = new();
        private readonly object _lock = new();

        /// <summary>Sentinel returned by GetFrameStamp when the lock is held by another caller.</summary>
        public const long FrameStampBusy = -1L;

        public CameraService()
        {
            // Loads the native libvlc before the first LibVLC object is constructed.
            LibVLCSharp.Shared.Core.Initialize();
            _libVlc = new LibVLC("--no-audio", "--no-xlib");
        }

        public Mat CaptureFrame(int cameraId, int width = 640, int height = 480)
        {
            var stream = GetOrOpenStream(cameraId, width, height);
            var frame = WaitForFrame(stream);
            return frame ?? throw new InvalidOperationException($"Failed to capture frame from camera {cameraId}");
        }

        public Mat CaptureFrame(string uri, int width = 640, int height = 480)
        {
            var stream = GetOrOpenStream(uri, width, height);
            // URI sources get 10000 ms instead of the 5000 ms default.
            var frame = WaitForFrame(stream, 10000);
            return frame ?? throw new InvalidOperationException($"Failed to capture frame from {uri}");
        }

        /// <summary>
        /// Never opens a stream. Returns null when no stream is open or when no frame has arrived
        /// since the last destructive read.
        /// </summary>
        public Mat? GetLatestFrame(int cameraId)
        {
            var key = StreamKey(cameraId);
            lock (_lock)
            {
                if (_activeStreams.TryGetValue(key, out var stream))
                    return stream.GetLatestFrame();
            }
            return null;
        }

        public Mat? GetLatestFrame(string uri)
        {
            lock (_lock)
            {
                if (_activeStreams.TryGetValue(uri, out var stream))
                    return stream.GetLatestFrame();
            }
            return null;
        }

        /// <summary>
        /// Non-destructive read of the camera's latest frame — see
        /// <see cref="CameraStream.PeekLatestFrame"/>.
        /// </summary>
        public Mat? PeekLatestFrame(int cameraId)
        {
            var key = StreamKey(cameraId);
            CameraStream? stream;
            lock (_lock)
            {
                if (!_activeStreams.TryGetValue(key, out stream))
                    return null;
            }

            // Called after _lock is released, so the frame copy and colour conversion never hold
            // the service lock.
            return stream.PeekLatestFrame();
        }

        public Mat? PeekLatestFrame(string uri)
        {
            CameraStream? stream;
            lock (_lock)
            {
                if (!_activeStreams.TryGetValue(uri, out stream))
                    return null;
            }

            return stream.PeekLatestFrame();
        }

        /// <summary>
        /// Tick stamp of when the given camera's latest frame was captured.
        /// Callers can compare consecutive reads to detect a frozen feed.
        /// </summary>
        public long GetFrameStamp(int cameraId)
        {
            return GetFrameStampByKey(StreamKey(cameraId));
        }

        /// <summary>URI-keyed equivalent of the above.</summary>
        public long GetFrameStamp(string uri)
        {
            return GetFrameStampByKey(uri);
        }

        private long GetFrameStampByKey(string key)
        {
            // TryEnter rather than lock, so a watchdog poll never waits behind GetOrOpenStream,
            // which holds _lock while starting a player (including its 500 ms sleep) and while
            // disposing a stale stream (up to 2 s). A busy lock gives FrameStampBusy (-1), so it
            // is not confused with 0 for "no such stream".
            if (!Monitor.TryEnter(_lock))
                return FrameStampBusy;
            CameraStream? stream;
            try
            {
                if (!_activeStreams.TryGetValue(key, out stream))
                    return 0L;
            }
            finally
            {
                Monitor.Exit(_lock);
            }

            // Read after releasing _lock. FrameStampTicks takes _frameLock with TryEnter too, so
            // it can also return -1 while OnUnlock is swapping buffers.
            return stream.FrameStampTicks;
        }
        //GetOrOpenStream(cameraId, width, height) — if a stream is already active and playing it returns immediately. If not, it creates a new CameraStream (which starts a VLC player)
        public CameraStream GetOrOpenStream(int cameraId, int width = 640, int height = 480)
        {
            var key = StreamKey(cameraId);
            CameraStream stream;
            var tLock = solbeto.Helper.AICameraDiagnostics.Ticks;
            lock (_lock)
            {
                if (_activeStreams.TryGetValue(key, out var existing))
                {
                    // A stream still inside its startup grace window is reused even though it is
                    // not playing yet, so repeated calls during ramp-up don't tear down and reopen
                    // the device.
                    if (existing.IsPlaying || existing.IsStartingUp)
                        return existing;
                    // The entry is removed before disposing so the key is free for the new stream.
                    // _lock stays held for the whole stale dispose, so that can take up to 2 s.
                    _activeStreams.Remove(key);
                    DisposeStaleBeforeReopen(existing);
                }

                stream = new CameraStream(_libVlc, width, height);
                stream.Start(cameraId);
                _activeStreams[key] = stream;
                solbeto.Helper.AICameraDiagnostics.Event("camera.streamOpened", $"cameraId={cameraId} {width}x{height}");
            }
            solbeto.Helper.AICameraDiagnostics.SampleSince("camera.serviceLockHold", tLock);
            return stream;
        }

        public CameraStream GetOrOpenStream(string uri, int width = 640, int height = 480)
        {
            lock (_lock)
            {
                if (_activeStreams.TryGetValue(uri, out var existing))
                {
                    if (existing.IsPlaying || existing.IsStartingUp)
                        return existing;
                    _activeStreams.Remove(uri);
                    DisposeStaleBeforeReopen(existing);
                }

                var stream = new CameraStream(_libVlc, width, height);
                stream.Start(uri);
                _activeStreams[uri] = stream;
                return stream;
            }
        }

        /// <summary>
        /// Dispose runs on a pool task with a 2 s cap because stopping VLC can block. On timeout
        /// the old stream keeps disposing in the background while the new one opens. Its exceptions
        /// are swallowed.
        /// </summary>
        private static void DisposeStaleBeforeReopen(CameraStream stale)
        {
            var task = System.Threading.Tasks.Task.Run(() =>
            {
                try { stale.Dispose(); }
                catch { }
            });
            task.Wait(TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Polls every 50 ms, so the default 5000 ms is about 100 attempts. Each attempt consumes
        /// the stream's new-frame flag via GetLatestFrame.
        /// </summary>
        private static Mat? WaitForFrame(CameraStream stream, int timeoutMs = 5000)
        {
            const int pollMs = 50;
            for (var elapsed = 0; elapsed < timeoutMs; elapsed += pollMs)
            {
                var frame = stream.GetLatestFrame();
                if (frame != null)
                {
                    using var gray = new Mat();
                    Cv2.CvtColor(frame, gray, ColorConversionCodes.BGR2GRAY);
                    // Frames with a mean gray level of 2 or less on the 0–255 scale count as
                    // blank. They are disposed and polling goes on.
                    if (Cv2.Mean(gray).Val0 > 2)
                        return frame;
                    frame.Dispose();
                }
                Thread.Sleep(pollMs);
            }
            return null;
        }

        public void ReleaseCamera(int cameraId)
        {
            var key = StreamKey(cameraId);
            CameraStream? stream = null;
            lock (_lock)
            {
                if (_activeStreams.TryGetValue(key, out stream))
                    _activeStreams.Remove(key);
            }
            // Disposal runs off the caller's thread, so ReleaseCamera returns before the VLC
            // objects are freed.
            if (stream != null)
                DisposeStreamAsync(stream);
        }

        public void ReleaseAll()
        {
            List<CameraStream> streams;
            lock (_lock)
            {
                streams = _activeStreams.Values.ToList();
                _activeStreams.Clear();
            }
            foreach (var stream in streams)
                DisposeStreamAsync(stream);
        }

        /// <summary>
        /// Camera ids and URIs share one dictionary. The "cam_" prefix keeps an id key from
        /// matching a URI key.
        /// </summary>
        private static string StreamKey(int cameraId) => $"cam_{cameraId}";

        /// <summary>
        /// Releases a CameraStream's VLC objects on a background task instead of
        /// blocking the caller.
        /// </summary>
        private static void DisposeStreamAsync(CameraStream stream)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                try { stream.Dispose(); }
                catch { }
            });
        }

        public void Dispose()
        {
            List<CameraStream> streams;
            lock (_lock)
            {
                streams = _activeStreams.Values.ToList();
                _activeStreams.Clear();
            }

            // Streams are disposed one at a time, each capped at 2 s, before the shared LibVLC
            // instance goes, because every stream's media and player were created from it.
            foreach (var stream in streams)
            {
                var s = stream;
                System.Threading.Tasks.Task.Run(() => s.Dispose())
                    .Wait(TimeSpan.FromSeconds(2));
            }
            _libVlc.Dispose();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Manages a single camera/media stream using libVLC for decoding.
    /// </summary>
    public class CameraStream : IDisposable
    {
        private readonly LibVLC _libVlc;
        private MediaPlayer? _player;
        private Media? _media;
        private readonly int _width;
        private readonly int _height;
        /// <summary>
        /// RV32 is 4 bytes per pixel. At 640x480 that gives 2560 bytes per row and 1,228,800 bytes
        /// per buffer.
        /// </summary>
        private readonly int _pitch;

        private byte[] _backBuffer;     // VLC writes here
        private byte[] _frontBuffer;    // We read from here
        private System.Runtime.InteropServices.GCHandle _backBufferHandle;
        private readonly object _frameLock = new();

        /// <summary>
        /// Dedicated lock for PeekLatestFrame readers, separate from _frameLock (which
        /// VLC's OnUnlock callback also takes).
        /// </summary>
        private readonly object _peekLock = new();
        /// <summary>Staging buffer PeekLatestFrame copies into while holding _frameLock.</summary>
        private byte[]? _peekStaging;
        private bool _hasNewFrame;
        private bool _disposed;
        private bool _hasEverHadFrame;
        /// <summary>
        /// Tick stamp of when this stream's latest frame was delivered
        /// (OnUnlock time). Zero until the first frame is delivered.
        /// </summary>
        private long _frontStampTicks;
        /// <summary>
        /// Ticks of the previous OnUnlock call (VLC frame delivery), for the
        /// interFrameGap diagnostics Sample. Touched only under _frameLock.
        /// </summary>
        private long _lastUnlockTicks;

        /// <summary>
        /// Tick stamp of the last frame-buffer change. Zero if no frame has ever
        /// been delivered or the stream is disposed.
        /// </summary>
        public long FrameStampTicks
        {
            get
            {
                // Never waits on OnUnlock. The -1 matches CameraService.FrameStampBusy.
                if (!Monitor.TryEnter(_frameLock))
                    return -1L; // OnUnlock is mid-swap; caller treats as "no stamp yet"
                try
                {
                    return (_disposed || !_hasEverHadFrame) ? 0L : _frontStampTicks;
                }
                finally { Monitor.Exit(_frameLock); }
            }
        }
        public bool IsPlaying => _player != null && _player.IsPlaying;

        /// <summary>
        /// True right after Start() while the decoder is still ramping up. A
        /// watchdog must honor this window before trusting FrameStampTicks.
        /// </summary>
        private int _startTick; // TickCount at Start()
        private const int STARTUP_GRACE_MS = 5000; // DirectShow dev open + libVLC pipeline ramp-up
        /// <summary>
        /// Int subtraction of TickCount values gives the right elapsed time even across TickCount
        /// wraparound.
        /// </summary>
        public bool IsStartingUp =>
            _player != null && !_player.IsPlaying &&
            Environment.TickCount - _startTick < STARTUP_GRACE_MS;

        public CameraStream(LibVLC libVlc, int width = 640, int height = 480)
        {
            _libVlc = libVlc;
            _width = width;
            _height = height;
            _pitch = _width * 4;
            _backBuffer = new byte[_height * _pitch];
            _frontBuffer = new byte[_height * _pitch];
            // Pinned because OnLock gives VLC this array's raw address to write into.
            _backBufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(_backBuffer, System.Runtime.InteropServices.GCHandleType.Pinned);
        }

        public void Start(int cameraId)
        {
            _media = new Media(_libVlc, "dshow://", FromType.FromLocation);
            _media.AddOption($":dshow-size={_width}x{_height}");
            _media.AddOption(":dshow-fps=30");
            var deviceName = TryResolveDirectShowDeviceName(cameraId);
            if (!string.IsNullOrEmpty(deviceName))
                _media.AddOption($":dshow-vdev={deviceName}");
            StartPlayer();
        }

        /// <summary>
        /// Best-effort DirectShow friendly-name lookup for a device index.
        /// Returns null if Accord.NET can't enumerate, letting the caller fall back
        /// to the plain "dshow://" URI unchanged.
        /// </summary>
        private static string? TryResolveDirectShowDeviceName(int cameraId)
        {
            // Negative ids skip enumeration and use the plain URI.
            if (cameraId < 0) return null;
            try
            {
                var devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                if (cameraId < devices.Count)
                    return devices[cameraId].Name;
            }
            catch { /* enumeration failed — fall through to plain URI */ }
            return null;
        }

        public void Start(string uri)
        {
            _media = new Media(_libVlc, uri, FromType.FromLocation);
            StartPlayer();
        }

        private void StartPlayer()
        {
            _startTick = Environment.TickCount;
            _player = new MediaPlayer(_media);
            _player.SetVideoFormat("RV32", (uint)_width, (uint)_height, (uint)_pitch);
            _player.SetVideoCallbacks(OnLock, OnUnlock, OnDisplay);
            _player.Play();
            // Wait for playback to actually start and potentially negotiate a different format
            System.Threading.Thread.Sleep(500);
            ReportRequestedFormat();
        }

        /// <summary>
        /// Records the VLC video format this stream requested, when diagnostics are enabled.
        /// </summary>
        private void ReportRequestedFormat()
        {
            if (!solbeto.Helper.AICameraDiagnostics.Enabled) return;

            solbeto.Helper.AICameraDiagnostics.Event("camera.requested",
                $"640x480 fps=30 chroma=RV32 (no :live-caching, no :dshow-chroma set)");
        }

        /// <summary>
        /// Reports the decode format VLC actually negotiated for this stream, using
        /// LibVLCSharp's MediaTrack API.
        ///
        /// <para>Fires once per CameraStream (from <see cref="OnUnlock"/>, on the
        /// first frame this stream delivers) rather than at <see cref="StartPlayer"/>
        /// time, since track data is only populated once decoding has begun.</para>
        /// </summary>
        private void ReportNegotiatedFormat()
        {
            if (!solbeto.Helper.AICameraDiagnostics.Enabled) return;

            try
            {
                if (_media == null) return;
                
                // Using LibVLCSharp's MediaTrack API to get video track info.
                var tracks = _media.Tracks;
                if (tracks == null) return;

                foreach (var track in tracks)
                {
                    if (track.TrackType == TrackType.Video)
                    {
                        var video = track.Data.Video;
                        solbeto.Helper.AICameraDiagnostics.Event("camera.negotiated",
                            $"size={video.Width}x{video.Height} fpsNum={video.FrameRateNum} fpsDen={video.FrameRateDen} codec=0x{track.Codec:X8}");
                    }
                }
            }
            catch (Exception ex)
            {
                solbeto.Helper.AICameraDiagnostics.Event("camera.negotiated",
                    $"unavailable: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the latest frame as a BGR Mat if a new one arrived since the last
        /// call, otherwise null. Copies and converts while holding _frameLock.
        /// </summary>
        public Mat? GetLatestFrame()
        {
            var tEntry = solbeto.Helper.AICameraDiagnostics.Ticks;
            lock (_frameLock)
            {
                solbeto.Helper.AICameraDiagnostics.SampleSince("camera.frameLockWait.get", tEntry);
                var front = _frontBuffer;
                // This read is destructive: it clears _hasNewFrame, so two consumers split the
                // frames between them and the second gets null until the next delivery. The copy
                // and conversion run inside _frameLock, so OnUnlock waits for them.
                if (_disposed || !_hasNewFrame || front == null)
                    return null;
                _hasNewFrame = false;

                var rgbaMat = new Mat(_height, _width, MatType.CV_8UC4);
                // The Mat is 4 bytes per pixel with a row length equal to _pitch, so the whole
                // front buffer (height × pitch bytes) fits it exactly.
                System.Runtime.InteropServices.Marshal.Copy(front, 0, rgbaMat.Data, front.Length);

                var bgrMat = new Mat();
                // Drops the fourth channel and reorders to 3-channel BGR for OpenCV callers.
                Cv2.CvtColor(rgbaMat, bgrMat, ColorConversionCodes.RGBA2BGR);
                rgbaMat.Dispose();
                solbeto.Helper.AICameraDiagnostics.Sample("camera.frameAge.get",
                    solbeto.Helper.AICameraDiagnostics.ToMs(
                        solbeto.Helper.AICameraDiagnostics.Ticks - _frontStampTicks));
                solbeto.Helper.AICameraDiagnostics.SampleSince("camera.getTotal", tEntry);
                return bgrMat;
            }
        }

        /// <summary>
        /// Fast, non-destructive read of the most recently decoded frame — copies the
        /// latest delivered frame to a private staging buffer under a brief lock, then
        /// does the Mat copy + RGBA→BGR conversion after releasing _frameLock.
        /// See <see cref="_peekLock"/>.
        /// </summary>
        public Mat? PeekLatestFrame()
        {
            var tEntry = solbeto.Helper.AICameraDiagnostics.Ticks;
            // _peekLock serializes peekers, because every peek shares the single _peekStaging
            // buffer. A second peek could otherwise overwrite it while the first is still copying
            // it into its Mat.
            lock (_peekLock)
            {
                byte[] frameData;
                int copyLen;
                long ageMs;
                {
                    // Hold _frameLock ONLY for this memcpy — the part that contends
                    // with the stream's own VLC frame-delivery callback (OnUnlock).
                    var tFrame = solbeto.Helper.AICameraDiagnostics.Ticks;
                    lock (_frameLock)
                    {
                        solbeto.Helper.AICameraDiagnostics.SampleSince("camera.frameLockWait.peek", tFrame);
                        var front = _frontBuffer;
                        // Tests _hasEverHadFrame, not _hasNewFrame, so a peek never consumes the
                        // frame. Repeated peeks return the same frame until OnUnlock delivers
                        // another.
                        if (_disposed || !_hasEverHadFrame || front == null)
                            return null;
                        copyLen = front.Length;
                        // The staging buffer is reused across peeks and reallocated only when it
                        // is too small.
                        if (_peekStaging == null || _peekStaging.Length < copyLen)
                            _peekStaging = new byte[copyLen];
                        frameData = _peekStaging;
                        Buffer.BlockCopy(front, 0, frameData, 0, copyLen);
                        ageMs = (long)solbeto.Helper.AICameraDiagnostics.ToMs(
                            solbeto.Helper.AICameraDiagnostics.Ticks - _frontStampTicks);
                    }
                }
                solbeto.Helper.AICameraDiagnostics.Sample("camera.frameAge.peek", ageMs);

                // The expensive part — building a full-resolution Mat and converting
                // it from RGBA to BGR — runs outside _frameLock, so it does not block
                // the frame-delivery callback.
                using var rgbaMat = new Mat(_height, _width, MatType.CV_8UC4);
                System.Runtime.InteropServices.Marshal.Copy(frameData, 0, rgbaMat.Data, copyLen);

                var bgrMat = new Mat();
                Cv2.CvtColor(rgbaMat, bgrMat, ColorConversionCodes.RGBA2BGR);
                solbeto.Helper.AICameraDiagnostics.SampleSince("camera.peekTotal", tEntry);
                return bgrMat;
            }
        }

        private IntPtr OnLock(IntPtr opaque, IntPtr planes)
        {
            // Gives VLC the pinned back buffer as the single plane of the packed RV32 picture.
            // Returns no per-picture handle.
            System.Runtime.InteropServices.Marshal.WriteIntPtr(planes, _backBufferHandle.AddrOfPinnedObject());
            return IntPtr.Zero;
        }

        private void OnUnlock(IntPtr opaque, IntPtr picture, IntPtr planes)
        {
            bool wasFirstFrame = false;
            var tLock = solbeto.Helper.AICameraDiagnostics.Ticks;
            lock (_frameLock)
            {
                solbeto.Helper.AICameraDiagnostics.SampleSince("camera.frameLockWait.unlock", tLock);
                // Late callbacks after Dispose do nothing; the buffers are null by then.
                if (_disposed) return;

                var now = solbeto.Helper.AICameraDiagnostics.Ticks;
                if (_lastUnlockTicks != 0)
                {
                    solbeto.Helper.AICameraDiagnostics.Sample("camera.interFrameGap",
                        solbeto.Helper.AICameraDiagnostics.ToMs(now - _lastUnlockTicks));
                }
                _lastUnlockTicks = now;
                _frontStampTicks = now;
                // Swap buffers: the frame VLC just wrote becomes the front buffer
                var tmp = _backBuffer;
                _backBuffer = _frontBuffer;
                _frontBuffer = tmp;
                _hasNewFrame = true;
                wasFirstFrame = !_hasEverHadFrame;
                _hasEverHadFrame = true;

                // Re-pin the new back buffer
                if (_backBufferHandle.IsAllocated) _backBufferHandle.Free();
                // The buffer that was just written is now the front and needs no pin. The new back
                // buffer is pinned so the next OnLock hands VLC an address the GC will not move.
                _backBufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(_backBuffer, System.Runtime.InteropServices.GCHandleType.Pinned);
            }

            // Runs outside _frameLock, with exceptions suppressed, so a diagnostics failure cannot
            // interrupt frame delivery.
            if (wasFirstFrame)
            {
                try { ReportNegotiatedFormat(); } catch { }
            }
        }

        /// <summary>
        /// Nothing is shown here; frames are handed over in OnUnlock.
        /// </summary>
        private void OnDisplay(IntPtr opaque, IntPtr picture)
        {
        }

        public void Dispose()
        {
            lock (_frameLock)
            {
                if (_disposed) return;
            }

            // Must stay OUTSIDE _frameLock: these calls can block on the VLC
            // event loop, and holding _frameLock across them would stall the
            // VLC OnUnlock callback this same lock guards.
            _player?.Stop();
            _player?.Dispose();
            _player = null;

            _media?.Dispose();
            _media = null;

            // _disposed is set only after the player has stopped. An OnUnlock still running before
            // that point therefore works on live buffers.
            lock (_frameLock)
            {
                _disposed = true;
                _hasNewFrame = false;
                _hasEverHadFrame = false;
                if (_backBufferHandle.IsAllocated) _backBufferHandle.Free();
                _backBuffer = null!;
                _frontBuffer = null!;
                _peekStaging = null;
            }
            GC.SuppressFinalize(this);
        }
    }
}
