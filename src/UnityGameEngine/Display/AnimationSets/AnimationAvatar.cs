/*
 * Holds a named set of animation sequences for one avatar and loads each sequence's data only when
 * it is first asked for. A caller asks through GetAnimation. If the sequence's source GraphicDef
 * is still pending, the callback is parked in waitingCallbacks under that AnimationSequence, and a
 * load through AnimationSetLoader starts. That loader later calls SequenceLoaded, which stores the
 * data on the sequence, adds it to clipData, runs the parked callbacks and raises OnSequenceAdded.
 * A sequence must be registered with AddSequence before it can be requested or filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityGameEngine.Display.AnimationSets
{
	public class AnimationAvatar
	{
		public string Name = null;
		/// <summary>
		/// Keyed by AnimationSequence.Name; the first sequence added under a name is kept and later
		/// ones are ignored.
		/// </summary>
		private Dictionary<string, AnimationSequence> animations = new Dictionary<string, AnimationSequence>();
		private SkeletalAnimationClipData clipData = new SkeletalAnimationClipData (SkeletalAnimationClipData.ClipType.Avatar);
		private Dictionary<string, object> properties = new Dictionary<string, object>();
		/// <summary>
		/// Holds callbacks for each sequence until its data arrives; once they run, the list is
		/// cleared but the key stays.
		/// </summary>
		private Dictionary<AnimationSequence, List<Action<SkeletalAnimationSequenceData>>> waitingCallbacks = new Dictionary<AnimationSequence, List<Action<SkeletalAnimationSequenceData>>> ();

		public Action<SkeletalAnimationSequenceData> OnSequenceAdded;

		public AnimationAvatar (string name)
		{
			Name = name;
		}

		public IEnumerable<string> AllAnimations { get { return animations.Keys; } }
		public SkeletalAnimationClipData ClipData  { get { return clipData; } }
		public Dictionary<string, object> Properties { get { return properties; } }

		public void AddProperties(Dictionary<string, object> newProperties)
		{
			// Existing keys win: a property already present is not overwritten by a value in
			// newProperties.
			foreach (string key in newProperties.Keys) {
				if (!properties.ContainsKey (key)) {
					properties.Add (key, newProperties [key]);
				}
			}
		}

		public void AddSequence (AnimationSequence sequence)
		{
			if (!animations.ContainsKey (sequence.Name)) {
				animations[sequence.Name] = sequence;
			}
		}

		public AnimationSequence GetSequence (string name)
		{
			if (animations.ContainsKey (name)) {
				return animations [name];
			} else {
				return null;
			}
		}

		public bool HasAnimation (string name)
		{
			return animations.ContainsKey (name);
		}

		/// <summary>
		/// Returns false for an unknown name, a failed source, or a loaded source whose sequence
		/// has no data, and in those cases the callback runs at once. A pending load returns true
		/// even though the callback will only run later from SequenceLoaded.
		/// </summary>
		public bool GetAnimation(string name, Action<SkeletalAnimationSequenceData> callback)
		{
			if (!animations.ContainsKey(name) ||
				animations[name].Source.LoadStatus == GraphicDef.LoadState.Failed) {
				if (callback != null) {
					callback (null);
				}
				return false;
			} else if (animations [name].Source.LoadStatus == GraphicDef.LoadState.Loaded) {
				bool retVal = animations [name].Sequence != null;
				if (callback != null) {
					callback (animations [name].Sequence);
				}
				return retVal;
			} else {
				if (!waitingCallbacks.ContainsKey (animations [name])) {
					waitingCallbacks [animations [name]] = new List<Action<SkeletalAnimationSequenceData>> ();
				}
				// A null callback is not parked, but the load below is still started.
				if (callback != null) {
					waitingCallbacks [animations [name]].Add (callback);
				}
				GraphicFactory.Instance.LoadFromDef<AnimationSetLoader> (animations [name].Source);
				return true;
			}
		}

		/// <summary>
		/// Receives data decoded by AnimationSetLoader. It returns null for a name never added, so
		/// the loader skips that record. Parked callbacks run before OnSequenceAdded, and each gets
		/// the same seq.
		/// </summary>
		public AnimationSequence SequenceLoaded (string animationName, SkeletalAnimationSequenceData seq)
		{
			if (animations.ContainsKey (animationName)) {
				AnimationSequence animSeq = animations [animationName];
				animations [animationName].Sequence = seq;
				ClipData.AddSequence (animationName, seq);
				if (waitingCallbacks.ContainsKey (animSeq)) {
					foreach (Action<SkeletalAnimationSequenceData> a in waitingCallbacks[animSeq]) {
						a.Invoke (seq);
					}
					waitingCallbacks [animSeq].Clear ();
				}
				if (OnSequenceAdded != null) {
					OnSequenceAdded (seq);
				}
				return animSeq;
			}
			return null;
		}

		/// <summary>
		/// Prefers "Idle". With no animations it returns an empty string; otherwise it returns
		/// whichever key the dictionary enumerates first.
		/// </summary>
		public string GetDefaultAnimationName()
		{
			if (animations.ContainsKey ("Idle")) {
				return "Idle";
			} else if (animations.Count == 0) {
				return string.Empty;
			} else {
				return animations.First ().Key;
			}
		}
	}
}
