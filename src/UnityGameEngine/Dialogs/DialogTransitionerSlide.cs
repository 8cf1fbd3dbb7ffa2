/*
 * Slides a dialog between a screen edge and the screen centre by tweening its X and Y with a
 * quadratic ease-out over half a second. TransitionIn and TransitionOut set the start location,
 * the target location and the duration, then call Transition. Transition works out the start
 * position itself and asks GetTargetPosition for the end position, and both read those fields, so
 * they must be set before Transition runs. SetTransitionStyle picks the entry and exit locations.
 * The Y tween's finish clears Active and runs the caller's callback.
 */
using System;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;


namespace UnityGameEngine.Dialogs
{
	public class DialogTransitionerSlide : DialogTransitioner
	{
		public enum TransitionLocation
		{
			Left,
			Right,
			Top,
			Bottom,
			Center
		}

		/// <summary>
		/// FromSide starts as Left, the enum's first member, and ToSide as Right, so a dialog that
		/// never calls SetTransitionStyle enters from the left and leaves to the right.
		/// </summary>
		private TransitionLocation FromSide;
		private TransitionLocation ToSide = TransitionLocation.Right;

		private TransitionLocation start;
		private TransitionLocation target;
		private float time;

		public DialogTransitionerSlide(Dialog d) : base(d)
		{
		}



		/// <summary>
		/// Takes effect on the next TransitionIn or TransitionOut; a slide already running keeps
		/// the positions it computed when it started.
		/// </summary>
		public void SetTransitionStyle(TransitionLocation fromSide, TransitionLocation toSide)
		{
			FromSide = fromSide;
			ToSide = toSide;
		}

		



		public override void TransitionOut(Action FinishHide)
		{
			start = TransitionLocation.Center;
			target = ToSide;
			time = 0.5f;

			Transition(FinishHide);
		}

		public override void TransitionIn(Action FinishSlide)
		{
			start = FromSide;
			target = TransitionLocation.Center;
			time = 0.5f;

			Transition(FinishSlide);
		}

		protected override void Transition(Action callback)
		{
			Active = true;

			// A dialog that never declared its size gets its current Width and Height here, so the
			// centring maths below has real numbers.
			if(dialog.DialogWidth == 0)
			{
				dialog.DialogWidth = (int)dialog.Width;
			}
			if(dialog.DialogHeight == 0)
			{
				dialog.DialogHeight = (int)dialog.Height;
			}

			int sw = EngineSettings.ScreenWidth;
			int sh = EngineSettings.ScreenHeight;
			Vector2 startpos = new Vector2(0,0);

			// Example on an 800x600 screen with a 200x100 dialog: Left gives (-200, 250), just off
			// the left edge, and Center gives (300, 250).
			switch(start)
			{
				case TransitionLocation.Left:
				{
					startpos.x = -dialog.DialogWidth;
					startpos.y = (sh - dialog.DialogHeight) / 2;
					break;
				}
				case TransitionLocation.Right:
				{
					startpos.x = sw;
					startpos.y = (sh - dialog.DialogHeight) / 2;
					break;
				}
				case TransitionLocation.Top:
				{
					startpos.x = (sw - dialog.DialogWidth) / 2;
					startpos.y = -dialog.Height;
					break;
				}
				case TransitionLocation.Bottom:
				{
					startpos.x = (sw - dialog.DialogWidth) / 2;
					startpos.y = sh;
					break;
				}
				case TransitionLocation.Center:
				{
					startpos.x = (sw - dialog.DialogWidth) / 2;
					startpos.y = (sh - dialog.DialogHeight) / 2;
					break;
				}		
			}

			Vector2 endpos = GetTargetPosition();

			// The X tween is not kept; it has the same easing and duration as the Y tween, so the
			// Y tween's finish marks the end of both.
			new SimpleTween((float v)=>{dialog.X = v;}, SimpleTween.TweenType.QuadEaseOut, startpos.x, endpos.x, time);
			
			SimpleTween a2 = new SimpleTween((float v)=>{dialog.Y = v;}, SimpleTween.TweenType.QuadEaseOut, startpos.y, endpos.y, time);

			// Places the dialog at the start position before either tween first updates it.
			dialog.X = startpos.x;
			dialog.Y = startpos.y;

			// The callback may be null, in which case the transition just ends with Active
			// cleared.
			a2.OnFinish = () =>
				{
					Active = false;
					if(callback != null)
						callback();
				};

		}

		/// <summary>
		/// Mirrors the start-position switch but keys on target; for example, Bottom on an 800x600
		/// screen with a 200x100 dialog gives (300, 600), just below the bottom edge.
		/// </summary>
		public override Vector2 GetTargetPosition()
		{

			int sw = EngineSettings.ScreenWidth;
			int sh = EngineSettings.ScreenHeight;
			Vector2 endpos = new Vector2(0,0);

			switch(target)
			{
				case TransitionLocation.Left:
				{
					endpos.x = -dialog.DialogWidth;
					endpos.y = (sh - dialog.DialogHeight) / 2;
					break;
				}
				case TransitionLocation.Right:
				{
					endpos.x = sw;
					endpos.y = (sh - dialog.DialogHeight) / 2;
					break;
				}
				case TransitionLocation.Top:
				{
					endpos.x = (sw - dialog.DialogWidth) / 2;
					endpos.y = -dialog.DialogHeight;
					break;
				}
				case TransitionLocation.Bottom:
				{
					endpos.x = (sw - dialog.DialogWidth) / 2;
					endpos.y = sh;
					break;
				}
				case TransitionLocation.Center:
				{
					endpos.x = (sw - dialog.DialogWidth) / 2;
					endpos.y = (sh - dialog.DialogHeight) / 2;
					break;
				}		
			}

			return endpos;
		}
	}
}
