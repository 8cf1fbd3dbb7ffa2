/*
 * Draws a line between two points as one child sprite that is stretched, rotated and faded. Init
 * loads the graphic and calls Reset, which gives the child a unit length, a start alpha and an
 * optional height. SetLine then sets the child's width to a vector's length and turns it to the
 * vector's angle. Fade, Flash and FadeOut reuse a single tween and reassign its OnFinish each
 * time. Flash chains a fade-in, a timed hold in FadedIn and a fade-out.
 */
using UnityGameEngine.Utilities;
using UnityEngine;
using UnityGameEngine.Display;
using System;
namespace CrusadersGame.GameScreen.Formations.Character
{
	public class BlurLine : Drawable {
		private Drawable blurLine = new Drawable();
		private float startAlpha = 0.45f;
		private bool centered;
		private SimpleTween fadeoutTween = new SimpleTween();
		private float inTime = 1.0f;
		private float upTime = 1.0f;
		private float outTime = 1.0f;

		public BlurLine() {
			addChild(blurLine);
			blurLine.NineRect = new Rect(0.8f, 0.5f, 0.81f, 0.51f);
		}

		public Rect NineRect {
			set {
				blurLine.NineRect = value;
			}
		}

		public void Init(string graphicName, float startAlpha, int height = -1, bool centered = false) {
			blurLine.LoadFromGraphicName(graphicName, -1, -1);
			Reset(startAlpha, height, centered);
		}

		public void Init(int graphic_id, float startAlpha, int height = -1, bool centered = false) {
			blurLine.LoadFromGraphicID(graphic_id, -1, -1);
			Reset(startAlpha, height, centered);
		}

		public void Reset(float startAlpha, int height = -1, bool centered = false) {
			this.centered = centered;
			SetLine(new Vector2(1, 1));
			blurLine.Alpha = startAlpha;
			SetHeight(height);
		}

		public void SetHeight(int height) {
			// A height of -1 keeps the current height and position. When centered, the child is
			// moved up by half its height: 20 gives Y = -10, and with integer division 15 gives
			// -7.
			if (height != -1) {
				blurLine.Height = height;

				if (centered) {
					blurLine.Y = -height / 2;
				}
				else {
					blurLine.Y = 0;
				}
			}
		}

		public void SetLine(Vector2 pos, Vector2 start) {
			SetLine(pos - start);
		}

		public void SetLine(Vector2 line) {
			// The width is read before Normalize, which turns the vector into a unit vector. A
			// zero vector sets the width to 0 and leaves the rotation as it was.
			blurLine.Width = line.magnitude;
			line.Normalize();
			if (line.magnitude > 0) {
				// Atan2 gives radians, and dividing by Deg2Rad turns them into degrees. For (1,-1)
				// this gives 45. For (-1,-1) it gives 135, and the x < 0 branch adds 180 to make
				// 315.
				double angle = Math.Atan2(-line.y, line.x);
				angle /= Mathf.Deg2Rad;

				if (line.x < 0) {
					angle += 180;
				}

				blurLine.Rotation = (float)angle;
			}
		}

		public void Fade() {
			fadeoutTween.Init(a => {
				blurLine.Alpha = a;
				return;
			}, SimpleTween.EaseLinear, blurLine.Alpha, 0.0f, 0.4f);
			// After the 0.4 second fade to zero, the line removes itself from its parent.
			fadeoutTween.OnFinish = () => RemoveFromParent();
		}

		public void Flash(float inTime, float upTime, float outTime) {
			this.inTime = inTime;
			this.upTime = upTime;
			this.outTime = outTime;

			fadeoutTween.Init(a => {
				blurLine.Alpha = a;
				return;
			}, SimpleTween.EaseLinear, 0, 1, inTime);
			fadeoutTween.OnFinish = FadedIn;
		}

		public void FadedIn() {
			new SimpleTimer(upTime, FadeOut);
		}

		public void FadeOut() {
			 fadeoutTween.Init(a => {
				blurLine.Alpha = a;
				return;
			}, SimpleTween.EaseLinear, blurLine.Alpha, 0.0f, outTime);
			// OnFinish is cleared here, so a flashed line stays attached at alpha 0, unlike one
			// faded by Fade.
			fadeoutTween.OnFinish = null;
		}
	}
}
