/*
 * Plays one sequence of a drawable once and reports through a callback whether it really played,
 * using pooled helper objects that the frame manager polls. Play takes a helper, remembers its
 * activation number, starts it and returns a cancel delegate bound to that number. Done bumps the
 * number before the helper goes back to the pool, so a cancel delegate kept after completion does
 * nothing to a reused helper. The helper waits for an unloaded graphic, forces StopAtEnd during
 * playback and restores it, and finishes with false if the sequence or graphic is changed by
 * someone else.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Display
{
	public class PlayWithCallback
	{
		class PlayWithCallbackInternal
		{
			private GraphicDef graphicDef;
			private Drawable g;
			private int sequence;
			private Action<bool> callback;
			private Drawable.PlayMode playMode;
			private bool active;
			private int activationNumber;
			public int ActivationNumber
			{
				get
				{
					return activationNumber;
				}
			}
			private bool? lastStopAtEnd = null;

			public void Init(Drawable g, int sequence, Action<bool> callback, Drawable.PlayMode playMode = Drawable.PlayMode.Forwards)
			{
				active = true;
				this.g = g;
				this.graphicDef = g.Graphic;
				this.sequence = sequence;
				this.callback = callback;
				this.playMode = playMode;
				lastStopAtEnd = null;
				EnterFrameManager.Instance.Add(this, Update);

				Go();
			}

			private void Update(float timeElapsed)
			{
				if ((active && g.GetSequence() != sequence) || g.Graphic != graphicDef)
				{
					Done(true, false);
				}
			}

			private void Go()
			{
				if (g.Graphic == null)
				{
					Done(true, false);
					return;
				}
				// Unsubscribing first keeps repeated Go calls from stacking handlers while the
				// graphic loads.
				if (g.Graphic.LoadStatus == GraphicDef.LoadState.None)
				{
					graphicDef.OnChange -= GraphicChanged;
					graphicDef.OnChange += GraphicChanged;

				}
				else
				{
					if (g.NumSequences() > sequence)
					{
						g.SetSequence(sequence);

						// A single-frame sequence counts as played at once; a sequence index out
						// of range counts as not played.
						if (g.TotalFrames > 1)
						{
							lastStopAtEnd = g.StopAtEnd;
							g.StopAtEnd = true;
							g.AnimationCompleted += AnimationCompleted;
							g.gotoAndPlay(playMode == Drawable.PlayMode.Forwards ? 0 : -1, playMode);
						}
						else
						{
							Done(true, true);
						}
					}
					else
					{
						Done(true, false);
					}
				}
			}

			private void AnimationCompleted(Drawable obj)
			{
				Done(true, g.GetSequence() == sequence);
			}

			private void GraphicChanged(GraphicDef graphicDef)
			{
				Go();
			}

			/// <summary>
			/// Runs at most once per activation. The callback is copied and cleared before being
			/// called, after the helper is pooled, so a callback that calls Play can receive this
			/// same helper without its new state being cleared afterward.
			/// </summary>
			private void Done(bool makeCallback, bool played)
			{
				if (!active)
				{
					return;
				}
				EnterFrameManager.Instance.Remove(this);
				active = false;
				activationNumber++;
				g.AnimationCompleted -= AnimationCompleted;
				if (lastStopAtEnd.HasValue) g.StopAtEnd = lastStopAtEnd.Value;
				if (this.graphicDef != null) this.graphicDef.OnChange -= GraphicChanged;
				g = null;
				graphicDef = null;
				pool.ReturnObject(this);
			
				var cb = callback;
				callback = null;
				if (makeCallback && cb != null)
				{
					cb(played);
				}
			}

			public void Cancel(int activationNumber, bool stillMakeCallback)
			{
				if (active && this.activationNumber == activationNumber)
				{
					Done(stillMakeCallback, false);
				}
			}
		}

		static UnityGameEngine.Utilities.ObjectPool<PlayWithCallbackInternal> pool = new ObjectPool<PlayWithCallbackInternal>();
		/// <summary>
		/// Triggers an animation to play, calling the callback once complete
		/// </summary>
		/// <param name="g">Drawable to play</param>
		/// <param name="sequence">Sequence to use</param>
		/// <param name="callback">Callback on complete</param>
		/// <param name="playMode">whether to play the sequence forwards or backwards</param>
		/// <returns>function to cancel the operation. will still make the callback if stillMakeCallback is true</returns>
		public static Action<bool> Play(Drawable g, int sequence, Action<bool> callback, Drawable.PlayMode playMode = Drawable.PlayMode.Forwards)
		{
			PlayWithCallbackInternal pwc = pool.GetNextObject();
			
			Action<bool> cancel = null;
			int acnum = pwc.ActivationNumber;
			pwc.Init(g, sequence, callback, playMode);
			cancel = delegate(bool stillMakeCallback)
			{
				pwc.Cancel(acnum, stillMakeCallback);
			};
			return cancel;
		}
	}
}
