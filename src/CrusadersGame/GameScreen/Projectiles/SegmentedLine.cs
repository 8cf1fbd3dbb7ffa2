/*
 * Draws a line built from randomly chosen animated segment graphics, laid end to end along a
 * rotated child drawable and recycled through a pool shared by all lines. SetLine lays out the
 * existing segments, then trims or adds segments to cover the new length. Fade, Flash, FadedIn and
 * FadeOut drive the line's alpha through one shared tween.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Projectiles
{
	public class SegmentedLine : Drawable
	{
		private string[] graphicNames;
		public float DistanceAdjustment;

		private List<Drawable> activeSegments = new List<Drawable>();
		private Drawable line = new Drawable();
		private float startAlpha = 0.45f;
		private SimpleTween fadeoutTween = new SimpleTween();
		private float inTime = 1f;
		private float upTime = 1f;
		private float outTime = 1f;

		private static ObjectPool<Drawable> segmentPool = new ObjectPool<Drawable>();

		public SegmentedLine()
		{
			addChild(line);
		}

		/// <summary>
		/// Returns every current segment to the pool, then lays out a line of length about 1.41
		/// (Vector2.one), which with no segments left always creates exactly one.
		/// </summary>
		public void Init(params string[] graphicNames)
		{
			foreach (var segment in activeSegments)
			{
				segmentPool.ReturnObject(segment);
				segment.RemoveFromParent();
			}
			activeSegments.Clear();
			this.graphicNames = graphicNames;
			SetLine(Vector2.one);
		}

		public void SetLine(Vector2 pos, Vector2 start)
		{
			SetLine(pos - start);
		}

		/// <summary>
		/// Length is read before normalizing. Segments overlap by 5 pixels plus DistanceAdjustment,
		/// and new ones advance at least 50, so the fill loop ends. Example: length 120, no
		/// segments, each 40 wide, adjustment 0: step max(50, 35) = 50, so segments sit at 0, 50
		/// and 100 and position ends at 150.
		/// </summary>
		public void SetLine(Vector2 line)
		{
			float length = line.magnitude;
			line.Normalize();
			if (line.magnitude > 0)
			{
				// Y is negated before Atan2, and the radians are divided by pi/180 to give the
				// degrees Rotation takes.
				double angle = Math.Atan2(-line.y, line.x);
				angle /= Math.PI / 180.0;
				this.line.Rotation = (float)angle;
			}

			float position = 0;
			foreach (var segment in activeSegments)
			{
				segment.X = position;
				position += segment.Width - 5 + DistanceAdjustment;
			}

			//drop segments past the end of the line
			while (position > length && activeSegments.Count > 0)
			{
				var last = activeSegments[activeSegments.Count - 1];
				last.RemoveFromParent();
				activeSegments.Remove(last);
				segmentPool.ReturnObject(last);
				position -= last.Width + DistanceAdjustment;
			}

			//fill up the rest of the line with random segments
			while (position < length)
			{
				var segment = segmentPool.GetNextObject();
				segment.LoadFromGraphicName(graphicNames[UnityGameEngine.Utilities.Utils.GetRandom(0, graphicNames.Length)]);
				segment.X = position;
				segment.gotoAndPlay();
				position += Math.Max(50f, segment.Width - 5 + DistanceAdjustment);
				this.line.addChild(segment);
				activeSegments.Add(segment);
			}
		}

		public void Fade()
		{
			fadeoutTween.Init(a => line.Alpha = a, SimpleTween.EaseLinear, line.Alpha, 0, 0.4f);
			fadeoutTween.OnFinish = () => RemoveFromParent();
		}

		/// <summary>
		/// Alpha goes from 0 to 1 over inTime and holds for upTime via FadedIn's timer. FadeOut
		/// then drops it to 0 over outTime and clears OnFinish, so unlike Fade the line stays
		/// attached.
		/// </summary>
		public void Flash(float inTime, float upTime, float outTime)
		{
			this.inTime = inTime;
			this.upTime = upTime;
			this.outTime = outTime;
			fadeoutTween.Init(a => line.Alpha = a, SimpleTween.EaseLinear, 0, 1, inTime);
			fadeoutTween.OnFinish = FadedIn;
		}

		public void FadedIn()
		{
			var upTimer = new SimpleTimer(upTime, FadeOut);
		}

		public void FadeOut()
		{
			fadeoutTween.Init(a => line.Alpha = a, SimpleTween.EaseLinear, line.Alpha, 0, outTime);
			fadeoutTween.OnFinish = null;
		}
	}
}
