/*
 * Plays notification sounds through one shared WPF MediaPlayer. Play replaces whatever is playing
 * and records when it started. Stop closes playback, but unless forced it ignores requests that
 * arrive within the first few seconds. The MediaEnded handler clears the same playing state when a
 * sound finishes on its own.
 */
using System;
using System.IO;
using System.Windows.Media;
using Solrovex.Kernel;

namespace Solrovex.ApplicationBackend
{
    public static class AudioNotificationManager
    {
        #region Public constants

        /// <summary>
        /// Number of seconds after Play during which Stop(false) is ignored.
        /// </summary>
        public const int MustPlayBeforeStop = 3;

        #endregion

        #region Private fields

        /// <summary>
        /// Guards only the lazy creation of the player. IsPlaying and PlayingStartTime are read and
        /// written outside this lock.
        /// </summary>
        private static readonly object MediaPlayerLock = new object();

        private static DateTime PlayingStartTime = DateTime.MinValue;

        private static bool IsPlaying;

        private static MediaPlayer _MediaPlayer;
        /// <summary>
        /// Created on first use with its MediaEnded handler attached once. Every later access
        /// returns the same instance.
        /// </summary>
        private static MediaPlayer MediaPlayer
        {
            get
            {
                lock (MediaPlayerLock)
                {
                    if (_MediaPlayer != null)
                    {
                        return _MediaPlayer;
                    }

                    _MediaPlayer = new MediaPlayer();

                    _MediaPlayer.MediaEnded += MediaPlayer_MediaEnded;

                    return _MediaPlayer;
                }
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// A natural end of playback resets the state, so a later Stop returns at once.
        /// </summary>
        private static void MediaPlayer_MediaEnded(object sender, EventArgs e)
        {
            IsPlaying = false;
            PlayingStartTime = DateTime.MinValue;
        }

        /// <summary>
        /// An empty or missing file name returns silently even when throwIfError is true. Only
        /// failures while opening or starting playback reach the catch, which resets the state and
        /// then rethrows or logs.
        /// </summary>
        public static void Play(string fileName, bool throwIfError)
        {
            if (TextUtils.NoContent(fileName)
                || File.Exists(fileName) == false)
            {
                return;
            }

            try
            {
                // Closing first releases any previous media, so the shared player moves to the new
                // file.
                MediaPlayer.Close();
                MediaPlayer.Open(new Uri(fileName));

                // State is set before Play, so Stop's minimum-play window starts at this call.
                IsPlaying = true;
                PlayingStartTime = DateTime.UtcNow;

                MediaPlayer.Play();
            }
            catch (Exception ex)
            {
                IsPlaying = false;
                PlayingStartTime = DateTime.MinValue;

                if (throwIfError)
                {
                    throw ex.PreserveStackTrace();
                }

                LogManager.Add(ex);
            }
        }

        /// <summary>
        /// With force false, a sound that started less than MustPlayBeforeStop seconds ago keeps
        /// playing.
        /// </summary>
        public static void Stop(bool force)
        {
            if (IsPlaying == false)
            {
                return;
            }

            var utcNow = DateTime.UtcNow;

            // For example, if a sound was played at T, Stop(false) at T+1s returns here, while at
            // T+3s or later playback is closed. If the clock reads earlier than PlayingStartTime,
            // the first comparison fails and the stop goes ahead.
            if (force == false
                && utcNow >= PlayingStartTime
                && utcNow < PlayingStartTime.AddSeconds(MustPlayBeforeStop))
            {
                return;
            }

            IsPlaying = false;
            PlayingStartTime = DateTime.MinValue;

            MediaPlayer.Close();
        }
        
        #endregion
    }
}
