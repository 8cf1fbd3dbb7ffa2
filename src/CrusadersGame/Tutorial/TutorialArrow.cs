/*
 * Draws a bouncing arrow, and optionally a circle, on the dialog manager's tutorial layer,
 * pointing at a target drawable or at a rect inside it. Show stores the target and direction,
 * starts the looping bounce, subscribes to resize and screen-transition events and places the
 * arrow; Hide undoes each of these steps. SetPosition measures the target's screen bounds, moves
 * the arrow to the target edge chosen by the direction, sizes the circle and then raises
 * OnArrowPositionSet. Show does nothing while the arrow is shown and Hide does nothing while it is
 * hidden.
 */
using System;
using UnityEngine;

using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;

using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;

namespace CrusadersGame.Tutorial
{
	public class TutorialArrow : Drawable
	{
		private Drawable arrow = new Drawable("TutorialArrow");
		private Drawable circle = new Drawable("TutorialCircle");

		private SimpleTween bounceTween = new SimpleTween();

		private bool active = false;
		/// <summary>
		/// Raised at the end of every SetPosition: the first one from Show and each later one after
		/// a resize or a finished screen transition.
		/// </summary>
		public Action OnArrowPositionSet;
		private CrusadersGameController controller;

		public TutorialArrow (CrusadersGameController controller)
		{
			this.controller = controller;

			addChild(arrow);

			bounceTween.Loop = true;
			MouseEnabled = false;
			MouseChildren = false;
		}

		public bool Active
		{
			get { return active; }
		}

		private TutorialStateDef.Direction direction;
		private string clipName;
		private Drawable clip;
		private Rect? rect;

		public void Show(TutorialStateDef.Direction direction, string clipName, Drawable clip, Rect? rect = null, bool addCircle = false)
		{
			if (active)
				return;

			active = true;
			this.direction = direction;
			this.clipName = clipName;
			this.clip = clip;
			this.rect = rect;

			// Each Direction step turns the arrow a quarter turn, so a value of 2 gives 180
			// degrees.
			arrow.Rotation = (int)direction * 90;

			bounceTween.Init(SetArrowPos, BounceTween, 0, 40, 1.5f, false);

			// Without a controller the arrow is never repositioned after Show.
			if (controller != null)
			{
				controller.OnResize += Resize;
				controller.GameScreen.OnTransitionComplete += SetPosition;
			}

			if (addCircle)
			{
				// Index 0 puts the circle before the arrow in the child order.
				addChildAt(circle, 0);
			}

			SetPosition();
			DialogManager.Instance.GetTutorialLayer().addChild(this);
		}

		private Rect currentClipBounds;
		public Rect CurrentClipBounds
		{
			get { return currentClipBounds; }
		}

		void SetPosition()
		{
			// The CountingText is given a temporary value so it can be measured;
			// RestoreOriginalValue below undoes this, so the two calls must stay paired.
			if (clip is CountingText)
				((CountingText)clip).SetTempFinalValueForSizing(double.MinValue);
			
			// A given rect is read in the clip's local space and converted to global coordinates;
			// without one, the clip's whole screen bounds are used.
			currentClipBounds = (rect.HasValue ? 
			                     clip.LocalRectToGlobal(rect.Value, Drawable.RectCoordsInput.Normal, Drawable.RectCoordsOutput.Normal) : 
			                     clip.ScreenBounds);
			float screenCenterX = currentClipBounds.xMin + currentClipBounds.width / 2;
			float screenCenterY = currentClipBounds.yMin + currentClipBounds.height / 2;

			float arrowPosX = screenCenterX;
			float arrowPosY = screenCenterY;

			// For the ground target the arrow stays at the center of the bounds instead of moving
			// to an edge.
			if (clipName != "ground")
			{
				switch (direction)
				{
				// With Up and bounds yMin 100 and height 50, the arrow goes to y 150 and stays
				// centered in x.
				case TutorialStateDef.Direction.Up:
					arrowPosY = currentClipBounds.yMax; break;
				case TutorialStateDef.Direction.Left:
					arrowPosX = currentClipBounds.xMax; break;
				case TutorialStateDef.Direction.Down:
					arrowPosY = currentClipBounds.yMin; break;
				case TutorialStateDef.Direction.Right:
					arrowPosX = currentClipBounds.xMin; break;
				}
			}

			X = arrowPosX;
			Y = arrowPosY;

			if (circle.HasParent)
			{
				circle.ScaleX = 1;
				circle.ScaleY = 1;
				// The circle is a child of this drawable, which sits at the arrow position, so
				// this offset puts the circle back on the target's center.
				circle.X = screenCenterX - arrowPosX;
				circle.Y = screenCenterY - arrowPosY;

				// Doubles the scale until the circle is at least 1.4 times the target in both
				// width and height; a 100-wide circle on a 300-wide target passes scale 2 and 4
				// and stops at 8, since 800 is at least 420.
				while (circle.Width * circle.ScaleX < currentClipBounds.width * 1.4f ||
					circle.Height * circle.ScaleY < currentClipBounds.height * 1.4f)
				{
					circle.ScaleX *= 2;
					circle.ScaleY *= 2;
				}
			}

			if (clip is CountingText)
				((CountingText)clip).RestoreOriginalValue();

			if (OnArrowPositionSet != null)
				OnArrowPositionSet();
		}

		void Resize(int width, int height)
		{
			if (active)
				SetPosition();
		}
			
		/// <summary>
		/// As t runs from 0 to d, the cosine goes 0, -1, 0, 1, 0, so the result moves through b+c,
		/// b, b+c, b+2c and back to b+c over one period.
		/// </summary>
		static float BounceTween (float t, float b, float c, float d)
		{
			return (float)(Math.Cos ((t / d + 0.25) * Math.PI * 2) + 1) * c + b;
		}

		void SetArrowPos (float offset)
		{
			// The offset follows the arrow's rotation: at 0 degrees all of it goes into Y, and at
			// 90 degrees all of it goes into X.
			arrow.X = (float)Math.Sin (arrow.Rotation * Math.PI / 180) * offset;
			arrow.Y = (float)Math.Cos (arrow.Rotation * Math.PI / 180) * offset;
		}
		
		public void Hide()
		{
			if (!active)
				return;
			active = false;
			bounceTween.Stop();
			if (controller != null)
			{
				controller.OnResize -= Resize;
				controller.GameScreen.OnTransitionComplete -= SetPosition;
			}
			clip = null;
			DialogManager.Instance.GetTutorialLayer().removeChild(this);
			// The circle is removed separately so that a later Show without addCircle does not
			// still draw it, because SetPosition checks HasParent.
			circle.RemoveFromParent();
		}
	}
}
