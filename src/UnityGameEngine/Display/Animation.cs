/*
 * Animations hold offsets (x, y, rotation, scale) that AnimationController combines each frame
 * with a drawable's base transform. Active tells the controller to use an animation, and
 * OnComplete reports the end. AnimationChestRattle does not move in its own Update; it hands
 * itself and a fixed keyframe table to a MultiTransformTweener and finishes when the tweener's
 * final callback runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityGameEngine.Display
{
	public abstract class Animation : IAnimationActor
	{
		public System.Action OnComplete;
		public bool Active;

		protected float x;
		protected float rotation;
		protected float y;

		/// <summary>
		/// Scales start at 1 because the controller multiplies them; a 0 would collapse the
		/// drawable.
		/// </summary>
		protected float scaleX = 1;
		protected float scaleY = 1;

		protected Animation()
		{

		}

		/// <summary>
		/// Empty by default; AnimationRattle returns "Rotation".
		/// </summary>
		public virtual string Type {
			get {
				return string.Empty;
			}
		}

		public float X {
			get {
				return x;
			}
			set {
				x = value;
			}
		}
		
		public float Rotation {
			get {
				return rotation;
			}
			set {
				rotation = value;
			}
		}
		
		public float Y {
			get {
				return y;
			}
			set {
				y = value;
			}
		}
		
		public float ScaleX {
			get {
				return scaleX;
			}
			set {
				scaleX = value;
			}
		}
		
		public float ScaleY {
			get {
				return scaleY;
			}
			set {
				scaleY = value;
			}
		}
		
		/// <summary>
		/// The controller calls this each frame, only while Active is true.
		/// </summary>
		public abstract void Update (float timeElapsed);
	}

	public class AnimationChestRattle : Animation
	{
		private float moveFactor = 1.0f;
		private float speedFactor = 10.0f;

		private MultiTransformTweener tweener = new MultiTransformTweener();

		public AnimationChestRattle()
		{
			x = 0;
			y = 0;
			rotation = 0;
		}

		/// <summary>
		/// Resets the offsets, marks the animation active and passes itself as the tweener's
		/// target. Done runs as the final callback.
		/// </summary>
		public void Init(float moveFactor = 1.0f, float timeFactor = 1.0f)
		{
			x = 0;
			y = 0;
			rotation = 0;

			Active = true;
			
			this.moveFactor = moveFactor;
			// timeFactor is stored as speedFactor and passed to the tweener with moveFactor.
			this.speedFactor = timeFactor;

			tweener.Init(this, StaticChestTransforms, moveFactor, speedFactor);
			tweener.FinalCallback = Done;
		}

		public void Done()
		{
			Active = false;

			if(OnComplete != null)
			{
				OnComplete();
			}
		}

		/// <summary>
		/// Intentionally empty; the tweener drives this animation's values.
		/// </summary>
		public override void Update (float timeElapsed)
		{

		}

		/// <summary>
		/// Keyframe times step in units of 0.2/6, from 0 to 20 units, and the table ends on an
		/// all-zero entry.
		/// </summary>
		private static List<MultiTransformTweener.Transform> StaticChestTransforms = new List<MultiTransformTweener.Transform>()  
		{
			new MultiTransformTweener.Transform(0.0f, 0.0f, 0.0f, null, null, 0.0f),
			new MultiTransformTweener.Transform(0.2f / 6.0f, -1.0f, -1.0f, null, null, -3.0f),
			new MultiTransformTweener.Transform(2 * (0.2f / 6.0f), 0.0f, 0.0f, null, null, 0.0f),
			new MultiTransformTweener.Transform(4 * (0.2f / 6.0f), 1.0f, -3.0f, null, null, 3.0f),
			new MultiTransformTweener.Transform(5 * (0.2f / 6.0f), 0.0f, 0.0f, null, null, 0.0f),
			new MultiTransformTweener.Transform(7 * (0.2f / 6.0f), -2.0f, -2.0f, null, null, -4.0f),
			new MultiTransformTweener.Transform(8 * (0.2f / 6.0f), -5.0f, -7.0f, null, null, -12.0f),
			new MultiTransformTweener.Transform(9 * (0.2f / 6.0f), 1.0f, -4.0f, null, null, 4.0f),
			new MultiTransformTweener.Transform(10 * (0.2f / 6.0f), 0.0f, 0.0f, null, null, 0.0f),
			new MultiTransformTweener.Transform(12 * (0.2f / 6.0f), -1.0f, -2.0f, null, null, -3.0f),
			new MultiTransformTweener.Transform(13 * (0.2f / 6.0f), 0.0f, 0.0f, null, null, 0.0f),
			new MultiTransformTweener.Transform(15 * (0.2f / 6.0f), 1.0f, 3.0f, null, null, 2.0f),
			new MultiTransformTweener.Transform(17 * (0.2f / 6.0f), -1.0f, -2.0f, null, null, -4.0f),
			new MultiTransformTweener.Transform(18 * (0.2f / 6.0f), -5.0f, -7.0f, null, null, -12.0f),
			new MultiTransformTweener.Transform(19 * (0.2f / 6.0f), 1.0f, -4.0f, null, null, 4.0f),
			new MultiTransformTweener.Transform(20 * (0.2f / 6.0f), 0.0f, 0.0f, null, null, 0.0f)
		};
	}
}
