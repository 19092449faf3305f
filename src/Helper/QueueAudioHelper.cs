/*
 * Announces a queue number aloud by playing a chain of MP3 clips from an Audios/queue folder
 * beside the executable: an optional prefix clip, one clip per digit or letter, then an optional
 * suffix clip. SpeakQueueNumberAsync builds the list of files that exist and awaits
 * PlayAudioFileAsync for each in turn. Each clip is opened on the captured dispatcher's
 * MediaPlayer, and the wait ends when the shared _playbackCompleted source is completed by
 * MediaEnded, MediaFailed, an open error or StopAudio, or after a 5-second timeout. Dispose stops
 * playback, detaches the handlers and closes the player.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;

namespace solbeto.Helper
{
    public class QueueAudioHelper : IDisposable
    {
        private MediaPlayer _mediaPlayer;
        private bool _isPlaying = false;
        private bool _disposed = false;
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Replaced for every clip; true means the clip ended normally, false means it failed,
        /// could not be opened or was stopped.
        /// </summary>
        private TaskCompletionSource<bool> _playbackCompleted;
        private readonly string _audioBasePath;

        public QueueAudioHelper()
        {
            // The player is created and driven only through this dispatcher, so its events arrive
            // on that dispatcher's thread.
            _dispatcher = Dispatcher.CurrentDispatcher;
            _audioBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audios", "queue");
            InitializeMediaPlayer();
        }

        private void InitializeMediaPlayer()
        {
            _dispatcher.Invoke(() =>
            {
                _mediaPlayer = new MediaPlayer();
                _mediaPlayer.MediaEnded += MediaPlayer_MediaEnded;
                _mediaPlayer.MediaFailed += MediaPlayer_MediaFailed;
            });
        }

        private void MediaPlayer_MediaEnded(object sender, EventArgs e)
        {
            // The source may already be completed by StopAudio or an open error, so only the first
            // outcome counts.
            if (_playbackCompleted != null && !_playbackCompleted.Task.IsCompleted)
            {
                _playbackCompleted.TrySetResult(true);
            }
        }

        private void MediaPlayer_MediaFailed(object sender, ExceptionEventArgs e)
        {
            Log.Error(e.ErrorException, "QueueAudioHelper: Media playback failed");
            if (_playbackCompleted != null && !_playbackCompleted.Task.IsCompleted)
            {
                _playbackCompleted.TrySetResult(false);
            }
        }

        public async Task SpeakQueueNumberAsync(string queueNumber)
        {
            // A call made while an announcement is playing returns at once; it is not queued for
            // later.
            if (_isPlaying || string.IsNullOrEmpty(queueNumber)) return;

            _isPlaying = true;
            try
            {
                // Build the list of audio files to play
                var audioFiles = new List<string>();

                // Add queue number prefix
                var queuePrefixFile = Path.Combine(_audioBasePath, "queue_number.mp3");
                if (File.Exists(queuePrefixFile))
                {
                    audioFiles.Add(queuePrefixFile);
                }

                // Add individual digit/letter files
                var chars = queueNumber.ToLower();
                foreach (var c in chars)
                {
                    string audioFile;
                    if (char.IsDigit(c))
                    {
                        audioFile = $"{c}.mp3";
                    }
                    else if (char.IsLetter(c))
                    {
                        audioFile = $"{c}.mp3";
                    }
                    else
                    {
                        // Characters such as '-' or spaces produce no clip.
                        continue; // Skip unsupported characters
                    }

                    var fullPath = Path.Combine(_audioBasePath, audioFile);
                    // A missing clip is skipped without logging, so the announcement plays
                    // whatever clips are present.
                    if (File.Exists(fullPath))
                    {
                        audioFiles.Add(fullPath);
                    }
                }

                // Add ready suffix
                var readyFile = Path.Combine(_audioBasePath, "queue_ready.mp3");
                if (File.Exists(readyFile))
                {
                    audioFiles.Add(readyFile);
                }

                // Play each audio file sequentially
                foreach (var audioFile in audioFiles)
                {
                    // Each clip is awaited so clips never overlap; the next one opens only after
                    // this one ends, fails or times out.
                    await PlayAudioFileAsync(audioFile);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueAudioHelper: Error playing queue audio");
            }
            finally
            {
                // Reset in finally so an error does not block every later announcement.
                _isPlaying = false;
            }
        }

        private async Task PlayAudioFileAsync(string filePath)
        {
            if (_disposed || !File.Exists(filePath)) return;

            try
            {
                // Created before Open so that the MediaEnded event for this clip completes this
                // source and not the previous one.
                _playbackCompleted = new TaskCompletionSource<bool>();

                // Invoke is synchronous, so Open and Play have been issued before the wait below
                // begins.
                _dispatcher.Invoke(() =>
                {
                    try
                    {
                        _mediaPlayer.Open(new Uri(filePath));
                        _mediaPlayer.Play();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "QueueAudioHelper: Error opening audio file {FilePath}", filePath);
                        if (_playbackCompleted != null && !_playbackCompleted.Task.IsCompleted)
                        {
                            _playbackCompleted.TrySetResult(false);
                        }
                    }
                });

                // A clip still playing after 5 seconds is cut off and the sequence moves on to the
                // next file.
                var timeoutTask = Task.Delay(5000);
                var completedTask = await Task.WhenAny(_playbackCompleted.Task, timeoutTask);

                if (completedTask == timeoutTask)
                {
                    Log.Warning("QueueAudioHelper: Audio playback timeout for {FilePath}", filePath);
                    // StopAudio also completes the pending source with false.
                    StopAudio();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueAudioHelper: Error in PlayAudioFileAsync for {FilePath}", filePath);
            }
        }

        public void StopAudio()
        {
            try
            {
                _dispatcher.Invoke(() =>
                {
                    _mediaPlayer?.Stop();
                });

                // Signal any waiting tasks that playback is complete/stopped
                if (_playbackCompleted != null && !_playbackCompleted.Task.IsCompleted)
                {
                    _playbackCompleted.TrySetResult(false);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueAudioHelper: Error stopping audio");
            }
        }

        /// <summary>
        /// Reflects only the announcement flag, not whether the MediaPlayer itself is producing
        /// sound.
        /// </summary>
        public bool IsPlaying => _isPlaying;

        public void Dispose()
        {
            if (_disposed) return;
            // Set before stopping, so a PlayAudioFileAsync call that follows returns early instead
            // of opening another clip.
            _disposed = true;

            StopAudio();

            try
            {
                _dispatcher.Invoke(() =>
                {
                    if (_mediaPlayer != null)
                    {
                        _mediaPlayer.MediaEnded -= MediaPlayer_MediaEnded;
                        _mediaPlayer.MediaFailed -= MediaPlayer_MediaFailed;
                        _mediaPlayer.Close();
                        // Nulling the player makes later StopAudio calls a no-op through the
                        // null-conditional Stop.
                        _mediaPlayer = null;
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QueueAudioHelper: Error disposing");
            }
        }
    }
}
