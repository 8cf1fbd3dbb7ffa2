/*
 * Plays a list of video clips from Resources one after another on a camera's near plane, then
 * raises OnFinished. Play(camera, names) loads every clip up front. Each clip then gets a fresh
 * VideoPlayer and AudioSource on its own GameObject. OnPrepared starts playback, and reaching the
 * clip's end or calling Skip moves on to the next clip, while an error ends the sequence. All
 * those GameObjects are kept in playerObjs and destroyed together in Finished.
 */
using UnityEngine;
using UnityEngine.Video;
using UnityGameEngine.Utilities;
using System.Collections.Generic;

namespace CrusadersGame
{
    public class SplashScreen
    {
        public bool IsActive { get; internal set; }
        public bool IsFinished { get; internal set; }

        private VideoPlayer video;
        private AudioSource audio;

        private SimpleTimer timer = new SimpleTimer();

        public System.Action OnFinished;

        float volume = 50;

        Camera target = null;
        /// <summary>
        /// Index of the next clip to play. OnPrepared advances it, so during playback it already
        /// points one past the clip being shown.
        /// </summary>
        int currentClip;
        VideoClip[] clips;
        List<GameObject> playerObjs = new List<GameObject>();

        /// <summary>
        /// The previous player's GameObject is not destroyed here; it stays in playerObjs until
        /// Finished.
        /// </summary>
        void SetNewPlayer()
        {
            GameObject g = new GameObject("SplashScreenVideo");

            video = g.AddComponent<VideoPlayer>();
            audio = g.AddComponent<AudioSource>();

            video.source = VideoSource.VideoClip;
            video.playOnAwake = false;
            video.waitForFirstFrame = true;
			video.renderMode = VideoRenderMode.CameraNearPlane;
            video.aspectRatio = VideoAspectRatio.FitOutside;
            video.audioOutputMode = VideoAudioOutputMode.AudioSource;
			
            audio.playOnAwake = false;
            audio.volume = volume;

            // Routes audio track 0 into the AudioSource, which relies on the AudioSource output
            // mode set above.
            video.EnableAudioTrack(0, true);
            video.SetTargetAudioSource(0, audio);

            playerObjs.Add(g);
        }

        public void Play(Camera target, params string[] names)
        {
            if (IsActive || IsFinished)
                return;

            IsActive = true;
            this.target = target;

            clips = new VideoClip[names.Length];

            for(int i = 0; i < names.Length; ++i)
            {
                clips[i] = Resources.Load<VideoClip>("Video/" + names[i]);

                if(clips[i] == null)
                {
                    Debug.LogError("Error: Could not locate video file " + names[i]);
                    OnFinished?.Invoke();

                    return;
                }
            }

            // Converts the 0-100 setting to the 0-1 range of AudioSource.volume, e.g. 75 becomes
            // 0.75. It is set before the first player is created so SetNewPlayer applies it.
            volume = GameSettings.SoundVolume / 100.0f;
            currentClip = 0;

            Play();
        }

        void Play()
        {
            SetNewPlayer();

            video.loopPointReached += OnCompleted;
            video.targetCamera = target;
            video.clip = clips[currentClip];

            video.prepareCompleted += OnPrepared;
            video.errorReceived += OnErrorReceived;

            video.Prepare();
        }

        private void OnErrorReceived(VideoPlayer source, string message)
        {
            Debug.LogError(message);
            Finished();
        }

        void OnPrepared(VideoPlayer source)
        {
            video.prepareCompleted -= OnPrepared;

            video.Play();

            audio.Play();

            timer.Start(0.2f);

            ++currentClip;
        }

        public void Skip()
        {
            // Returns before the first player exists, while a clip is still preparing, and while
            // the timer runs; OnPrepared starts that timer with 0.2 as each clip begins.
            if (video == null || timer.Active || !video.isPrepared)
                return;

            video.Stop();
            audio.Stop();

            OnCompleted(video);
        }

		void OnCompleted(VideoPlayer source)
        {
            video.loopPointReached -= OnCompleted;
            video.errorReceived -= OnErrorReceived;

            video.targetCamera = null;

            // With two clips: preparing clip 0 makes currentClip 1, so its end plays clip 1.
            // Preparing clip 1 makes it 2, so the next end schedules Finished.
            if (currentClip >= clips.Length)
                timer.Start(0.05f, Finished);
            else
                Play();
        }

        void Finished()
        {
            foreach (GameObject g in playerObjs)
            { Object.Destroy(g); }

            IsActive = false;
            IsFinished = true;

            OnFinished?.Invoke();
        }
    }
}
