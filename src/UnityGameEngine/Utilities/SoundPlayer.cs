/*
 * Keeps one shared audio manager that plays sound effects and background music through a growing
 * pool of GameObjects, each carrying an AudioSource. Clips are loaded from the Sounds folder under
 * Resources and cached by name. Effects can be named directly or looked up through the id table,
 * which maps an id to a name and a volume. Repeat plays of one name are throttled, muting is saved
 * in PlayerPrefs, and background music changes by fading the current source out and the new one in
 * with a single volume tween shared by all fades.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityGameEngine.Utilities
{
	public class SoundPlayer
	{
		/// <summary>
		/// Created once by the static field below; a stored sound_on of 0 starts the player muted,
		/// and with no stored key it starts unmuted.
		/// </summary>
		private SoundPlayer() {
			this.players = new List<GameObject>();
			this.clips = new Dictionary<string, AudioClip>();
			if (PlayerPrefs.HasKey("sound_on"))
			{
				this.muted = (PlayerPrefs.GetInt("sound_on") == 0);
			}
		}
		
		private static SoundPlayer instance = new SoundPlayer();

		private float soundVolume = 1f;
		private float musicVolume = 1f;

		public float SoundVolume
		{
			get
			{
				return this.soundVolume;
			}
			set
			{
				// Clamped to 0..1; every pooled source except the background music takes the new
				// volume at once, and later effects multiply it by their own volume.
				this.soundVolume = (float)Math.Max(0.0, Math.Min((double)value, 1.0));
				foreach (GameObject player in this.players)
				{
					AudioSource source = player.GetComponent<AudioSource>();
					if (source != this.bgMusic)
					{
						source.volume = this.soundVolume;
					}
				}
			}
		}

		public float MusicVolume
		{
			get
			{
				return this.musicVolume;
			}
			set
			{
				this.musicVolume = (float)Math.Max(0.0, Math.Min((double)value, 1.0));
				if (this.bgMusic != null)
				{
					this.bgMusic.volume = this.musicVolume;
				}
			}
		}

		protected bool muted;
		public bool Muted
		{
			get
			{
				return this.muted;
			}
			set
			{
				if (value != this.muted)
				{
					this.muted = value;
					// Only a real change is written, stored as 0 for muted and 1 for sound on.
					PlayerPrefs.SetInt("sound_on", this.muted ? 0 : 1);
				}
			}
		}

		public static SoundPlayer Instance
		{
			get
			{
				return instance;
			}
		}

		protected Dictionary<int, ISoundEffect> idTable = new Dictionary<int, ISoundEffect>();
		public Dictionary<int, ISoundEffect> IDTable
		{
			get
			{
				return this.idTable;
			}
			set
			{
				this.idTable = value;
			}
		}

		protected Dictionary<string, long> lastSoundPlayTime = new Dictionary<string, long>();

		/// <summary>
		/// Only checks; PlaySound records the play time once a clip is found, so a name that fails
		/// to load is never throttled. A name played within 100 timer units of its last play is
		/// refused.
		/// </summary>
		public bool ShouldPlaySound(string name)
		{
			if (!this.lastSoundPlayTime.ContainsKey(name))
			{
				this.lastSoundPlayTime[name] = 0L;
			}
			long timer = Utils.GetTimer();
			long lastPlayTime = this.lastSoundPlayTime[name];
			return timer - lastPlayTime > 100L;
		}

		public AudioSource PlaySound(string name, float volumeScale = 0.5f, bool oneShot = true, float volume = 1f)
		{
			if (this.muted)
			{
				return null;
			}
			if (!this.ShouldPlaySound(name))
			{
				return null;
			}
			AudioClip clip = this.GetClip(name);
			if (clip == null)
			{
				return null;
			}
			this.lastSoundPlayTime[name] = Utils.GetTimer();
			AudioSource source = this.GetSource(oneShot, false);
			// Effects get the global sound volume times the per-call volume, and PlayOneShot
			// scales that again by volumeScale, so the defaults give 1 * 1 * 0.5.
			source.volume = this.soundVolume * volume;
			if (oneShot)
			{
				source.PlayOneShot(clip, volumeScale);
			}
			else
			{
				this.PlayWithSource(clip, source, false, null);
			}
			return source;
		}

		public AudioSource PlaySound(int id, float volumeScale = 0.5f, bool oneShot = true)
		{
			if (this.muted)
			{
				return null;
			}
			if (!this.idTable.ContainsKey(id))
			{
				return null;
			}
			// The per-id volume is clamped to 0..1 before it scales the global sound volume.
			return this.PlaySound(this.idTable[id].Name, volumeScale, oneShot, Mathf.Clamp01((float)this.idTable[id].Volume));
		}

		private AudioSource bgMusic;

		public AudioSource BGMusic
		{
			get
			{
				return this.bgMusic;
			}
		}

		public AudioSource PlayBGSound(int id)
		{
			AudioClip clip = this.GetClip(id);
			if (clip == null)
			{
				return null;
			}
			// Music takes a source that is not playing, or a new one, and plays its clip looped at
			// MusicVolume.
			this.bgMusic = this.GetSource(false, true);
			this.PlayWithSource(clip, this.bgMusic, true, new float?(this.musicVolume));
			return this.bgMusic;
		}

		private int currentPlayingMusic = -1;

		public AudioSource ChangeBGMusic(int id, float timeToFadeOut = 1f)
		{
			if (id == this.currentPlayingMusic)
			{
				return this.bgMusic;
			}
			// The id is recorded before any fade starts, so a repeat request for the same id
			// during a fade returns at once.
			this.currentPlayingMusic = id;
			if (this.bgMusic == null)
			{
				this.PlayBGSound(id);
				this.FadeInBGSound(id, timeToFadeOut, null);
			}
			else
			{
				// The new track starts only when the fade-out finishes, and both phases use
				// timeToFadeOut.
				this.FadeOutSound(this.bgMusic, timeToFadeOut, delegate
				{
					this.FadeInBGSound(id, timeToFadeOut, null);
				});
			}
			return this.bgMusic;
		}

		/// <summary>
		/// One tween serves every fade, so starting a fade in or out replaces any fade already
		/// running.
		/// </summary>
		private SimpleTween volumeTween = new SimpleTween();

		public AudioSource FadeInBGSound(int id, float timeToFadeIn = 3f, Action OnFinish = null)
		{
			if (this.bgMusic == null)
			{
				this.PlayBGSound(id);
				if (this.bgMusic == null)
				{
					return null;
				}
			}
			// The source is silenced and stopped, then a source is picked again, which may be a
			// different pooled object; the tween then raises its volume from 0 to MusicVolume.
			this.bgMusic.volume = 0f;
			this.bgMusic.Stop();
			this.PlayBGSound(id);
			this.volumeTween.Stop();
			this.volumeTween.Init(delegate(float volume)
			{
				this.bgMusic.volume = volume;
			}, SimpleTween.EaseLinear, 0f, this.musicVolume, timeToFadeIn, false);
			this.volumeTween.OnFinish = delegate()
			{
				if (OnFinish != null)
				{
					OnFinish();
				}
			};
			return this.bgMusic;
		}

		protected Dictionary<string, AudioClip> clips;

		private AudioClip GetClip(int id)
		{
			string name = string.Empty;
			if (this.idTable.ContainsKey(id))
			{
				name = this.idTable[id].Name;
			}
			return this.GetClip(name);
		}

		private AudioClip GetClip(string name)
		{
			AudioClip audioClip = null;
			// Failed loads are cached too: Resources.Load gives null for a missing path, that null
			// is stored, and the path is not looked up again.
			if (!this.clips.ContainsKey(name))
			{
				try
				{
					audioClip = (Resources.Load("Sounds/" + name, typeof(AudioClip)) as AudioClip);
					this.clips[name] = audioClip;
				}
				catch
				{
					audioClip = null;
				}
			}
			if (this.clips.ContainsKey(name))
			{
				audioClip = this.clips[name];
			}
			return audioClip;
		}

		protected List<GameObject> players;

		private AudioSource GetSource(bool oneShot, bool isMusic)
		{
			AudioSource audioSource = null;
			bool foundReusable = false;
			for (int i = 0; i < this.players.Count; i++)
			{
				audioSource = this.players[i].GetComponent<AudioSource>();
				// A one-shot effect can share a source that is still playing, since PlayOneShot
				// overlaps sounds, but never the background music source; looped or plain plays
				// need an idle source.
				if (!audioSource.isPlaying || (oneShot && audioSource != this.bgMusic))
				{
					foundReusable = true;
					break;
				}
			}
			// With no reusable source a new pooled object is made; the pool is never shrunk here.
			if (!foundReusable)
			{
				GameObject player = this.NewPlayer();
				audioSource = player.GetComponent<AudioSource>();
			}
			return audioSource;
		}

		public void FadeOutSound(AudioSource source, float timeToFadeOut = 3f, Action OnFinish = null)
		{
			// With nothing to fade, OnFinish runs at once so that chained steps, such as the
			// fade-in in ChangeBGMusic, still happen.
			if (source == null || !source.isPlaying)
			{
				if (OnFinish != null)
				{
					OnFinish();
				}
				return;
			}
			this.volumeTween.Stop();
			// Fades from the source's present volume to 0 without stopping it; the captured source
			// stays the one passed in even if bgMusic changes later.
			this.volumeTween.Init(delegate(float volume)
			{
				source.volume = volume;
			}, SimpleTween.EaseLinear, source.volume, 0f, timeToFadeOut, false);
			this.volumeTween.OnFinish = delegate()
			{
				if (OnFinish != null)
				{
					OnFinish();
				}
			};
		}

		protected GameObject NewPlayer()
		{
			// Objects are named player0, player1 and so on, from the pool size at creation.
			GameObject gameObject = new GameObject("player" + this.players.Count, new Type[]
			{
				typeof(AudioSource)
			});
			this.players.Add(gameObject);
			return gameObject;
		}

		protected void PlayWithSource(AudioClip clip, AudioSource source, bool loop = false, float? volume = null)
		{
			source.clip = clip;
			source.loop = loop;
			// Without a volume the source keeps whatever volume it already has.
			if (volume.HasValue)
			{
				source.volume = volume.Value;
			}
			source.Play();
		}
	}
}
