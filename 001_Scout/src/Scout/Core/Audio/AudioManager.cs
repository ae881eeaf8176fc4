/*
 * Records audio into a file the caller names and plays audio files back, and it tracks one flag
 * for each of these. StartRecord and StopRecord are async void, so they return at their first
 * await, and any error is only printed to the console. IsPlaying is cleared by StopPlayer, by a
 * failed start, or by the player's own finish event. The caller's OnPlayerFinished handler is
 * attached on each StartPlayer and detached on StopPlayer.
 */
using Plugin.AudioRecorder;
using System;
using System.Threading;

namespace Scout.Core.Audio
{
    /// <summary>
    /// Wraps one recorder and one player. IsRecording reflects requests; IsPlaying is also cleared
    /// when the player reports it finished.
    /// </summary>
    public class AudioManager
    {
        private readonly AudioRecorderService recorder;
        
        private readonly AudioPlayer player;

        public AudioManager()
        {
            // Both automatic stops are turned off, so a recording goes on until StopRecord is
            // called.
            this.recorder = new AudioRecorderService
            {
                StopRecordingOnSilence = false,
                StopRecordingAfterTimeout = false
            };

            this.player = new AudioPlayer();
            // The player's own finish event clears IsPlaying when a file ends by itself.
            this.player.FinishedPlaying += SetOnPlayerFinishedListener;
        }

        public bool IsRecording { get; private set; }

        public async void StartRecord(string filePath)
        {
            try
            {
                // The flag is set before the await, so it reads true while the start is still
                // pending, and the catch block resets it.
                this.IsRecording = true;
                // The path must be set before StartRecording so that the recorder writes there.
                // The error message below reads it back.
                this.recorder.FilePath = filePath;

                await this.recorder.StartRecording();
            }
            catch (Exception ex)
            {
                this.IsRecording = false;
                Console.WriteLine($"Error on start recording {this.recorder.FilePath} with ex: {ex}");
            }
        }

        public async void StopRecord()
        {
            try
            {
                // The flag is cleared before the stop is awaited, so it reads false even if the
                // stop then fails.
                this.IsRecording = false;

                await this.recorder.StopRecording(true);
            }
            catch(Exception ex)
            {
                Console.WriteLine($"Error on stop recording {this.recorder.FilePath} with ex: {ex}");
            }
        }

        public bool IsPlaying { get; private set; }

        public EventHandler OnPlayerFinished { get; set; }

        public CancellationTokenSource Cts { get; private set; }

        public void StartPlayer(string filePath)
        {
            try
            {
                this.IsPlaying = true;

                // If Play throws, the old token source is kept and the caller's handler is not
                // attached.
                this.player.Play(filePath);
                // The previous source is disposed before it is replaced, so each start leaves only
                // one live source.
                this.Cts?.Dispose();
                this.Cts = new CancellationTokenSource();
                if (this.OnPlayerFinished != null) {
                    // The handler is removed before it is added, so a start after a natural finish
                    // does not add it twice; StopPlayer removes it too. Removal works only if
                    // OnPlayerFinished is still the same delegate.
                    this.player.FinishedPlaying -= OnPlayerFinished;
                    this.player.FinishedPlaying += OnPlayerFinished;
                }
            }
            catch (Exception ex)
            {
                this.IsPlaying = false;
                Console.WriteLine($"Error on start playing {filePath} with ex: {ex}");
            }
        }

        public void StopPlayer()
        {
            try
            {
                this.IsPlaying = false;

                this.player.Pause();
                // If no StartPlayer has run yet, Cts is null. The exception is then caught below,
                // and the handler removal is skipped.
                this.Cts.Cancel();

                if (this.OnPlayerFinished != null)
                {
                    this.player.FinishedPlaying -= OnPlayerFinished;
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine($"Error on pause playing with ex: {ex}");
            }
        }

        /// <summary>
        /// Runs on the player's finish event, which the constructor subscribes it to.
        /// </summary>
        public void SetOnPlayerFinishedListener(object sender, EventArgs e)
        {
            this.IsPlaying = false;
        }
    }
}
