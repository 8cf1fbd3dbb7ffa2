/*
 * Plays a keyframe sequence on an IAnimationActor. Init snaps the actor to the first Transform,
 * then each segment starts one pooled linear tween per property that changes between consecutive
 * keyframes. Every tween's finish callback bumps a counter, and when all have finished the next
 * segment is built; reaching the last keyframe calls FinalCallback. GoToEnd skips the animation
 * and applies only the last keyframe.
 */
using System;
using System.Linq;
using UnityGameEngine.Display;
using UnityEngine;
using System.Collections.Generic;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Display
{
	public class MultiTransformTweener
	{
		public System.Action FinalCallback;

		/// <summary>
		/// A keyframe: Time is an absolute timestamp used as differences between keyframes, and a
		/// null property leaves that property untouched.
		/// </summary>
		public class Transform
		{
			public readonly float? ScaleX;
			public readonly float? ScaleY;
			public readonly float? X;
			public readonly float? Y;
			public readonly float? Rotation;
			public readonly float Time;

			public Transform( float time = 1.0f / 30.0f, float? x = null, float? y = null, float? scaleX = null, float? scaleY = null, float? rotation = null )
			{
				X = x;
				Y = y;
				ScaleX = scaleX;
				ScaleY = scaleY;
				Rotation = rotation;
				Time = time;
			}
		}

		ObjectPool<SimpleTween> tweens = new ObjectPool<SimpleTween>();

		List<Transform> transforms;
		Transform currentTransform;
		List<SimpleTween> currentTweens = new List<SimpleTween>();
		private IAnimationActor drawable;
		float timeFactor = 1.0f;
		float moveFactor = 1.0f;
		int completeTweenCounter;
		int position;

		public MultiTransformTweener( )
		{
		}

		/// <summary>
		/// Transforms must hold at least one entry. FinalCallback is cleared here, so it has to be
		/// assigned after Init; with a single keyframe the end is reached inside this call, before
		/// any callback can be attached.
		/// </summary>
		public void Init( IAnimationActor drawable, List<Transform> transforms, float moveFactor = 1, float timeFactor = 1 )
		{
			FinalCallback = null;
			position = 0;
			this.transforms = transforms;
			currentTransform = transforms[position];
			this.moveFactor = moveFactor;
			this.timeFactor = timeFactor;

			this.drawable = drawable;
			applyTransform( currentTransform );
			createNextTweens();
		}

		private void applyTransform(Transform transform)
		{
			if( transform.X != null )
			{
				drawable.X = transform.X.Value;
			}
			if( transform.Y != null )
			{
				drawable.Y = transform.Y.Value;
			}
			if( transform.ScaleX != null )
			{
				drawable.ScaleX = transform.ScaleX.Value;
			}
			if( transform.ScaleY != null )
			{
				drawable.ScaleY = transform.ScaleY.Value;
			}
			if( transform.Rotation != null )
			{
				drawable.Rotation = transform.Rotation.Value;
			}
		}

		/// <summary>
		/// Advances one keyframe: position indexes the keyframe just reached, and once it is the
		/// last one FinalCallback runs instead. Otherwise the previous segment's tweens go back to
		/// the pool and new ones are started.
		/// </summary>
		private void createNextTweens()
		{
			//End of transforms, terminate
			if( transforms.Count - 1 == position )
			{
				if( FinalCallback != null )
				{
					FinalCallback();
				}
				return;
			}

			//Destroy all current tweens 
			while( currentTweens.Count > 0)
			{
				var tween = currentTweens[0];
				currentTweens.RemoveAt( 0 );
				tweens.ReturnObject( tween );
			}
			completeTweenCounter = 0;

			//Move to next position
			++position;
			var next = transforms[ position];

			// Segment duration is the gap between timestamps times timeFactor, e.g. keyframes at
			// 0.5 and 1.0 with timeFactor 2 last 1.0 second.
			float time = next.Time - currentTransform.Time;
			time *= timeFactor;
			if( next.X != null )
			{ 
				if( next.X != currentTransform.X)
				{
					var tween = tweens.GetNextObject();
					// The start value comes from the previous keyframe, or from the actor's
					// current X if that keyframe left X null; moveFactor scales only X and Y
					// targets, not scale or rotation.
					tween.Init( (float x) => { drawable.X = x; }, SimpleTween.EaseLinear, currentTransform.X ?? drawable.X, next.X.Value * moveFactor, time );
					tween.OnFinish = CheckAllTweensComplete;
					currentTweens.Add( tween );
				} 
			}
			if( next.Y != null )
			{ 
				if( next.Y != currentTransform.Y )
				{
					var tween = tweens.GetNextObject();
					tween.Init( (float y) => { drawable.Y = y; }, SimpleTween.EaseLinear, currentTransform.Y ?? drawable.Y, next.Y.Value * moveFactor, time );
					tween.OnFinish = CheckAllTweensComplete;
					currentTweens.Add( tween );
				} 
			} if( next.ScaleX != null )
			{ 
				if( next.ScaleX != currentTransform.ScaleX )
				{
					var tween = tweens.GetNextObject();
					tween.Init( (float scaleX) => { drawable.ScaleX = scaleX; }, SimpleTween.EaseLinear, currentTransform.ScaleX ?? drawable.ScaleX, next.ScaleX.Value, time );
					tween.OnFinish = CheckAllTweensComplete;
					currentTweens.Add( tween );
				} 
			}
			if( next.ScaleY != null )
			{ 
				if( next.ScaleY != currentTransform.ScaleY )
				{
					var tween = tweens.GetNextObject();
					tween.Init( (float scaleY) => { drawable.ScaleY = scaleY; }, SimpleTween.EaseLinear, currentTransform.ScaleY ?? drawable.ScaleY, next.ScaleY.Value, time );
					tween.OnFinish = CheckAllTweensComplete;
					currentTweens.Add( tween );
				}
			}
			if( next.Rotation != null )
			{ 
				if( next.Rotation != currentTransform.Rotation )
				{
					var tween = tweens.GetNextObject();
					tween.Init( (float rotation) => { drawable.Rotation = rotation; }, SimpleTween.EaseLinear, currentTransform.Rotation ?? drawable.Rotation, next.Rotation.Value, time );
					tween.OnFinish = CheckAllTweensComplete;
					currentTweens.Add( tween );
				} 
			}
			// When no property changes, an empty tween from 0 to 1 still runs for the segment's
			// duration, so the sequence waits before moving on.
			if( currentTweens.Count == 0 )
			{
				var tween = tweens.GetNextObject();
				tween.Init( (float unused) => { }, SimpleTween.EaseLinear, 0.0f, 1.0f, time );
				tween.OnFinish = CheckAllTweensComplete;
				currentTweens.Add( tween );
			}
			currentTransform = next;
		}


		public void GoToEnd( IAnimationActor drawable, List<Transform> transforms )
		{
			this.drawable = drawable;
			this.transforms = transforms;
			if( transforms.Count > 0)
			{
				applyTransform( transforms.Last() );
			}
		}

		/// <summary>
		/// Called once per finishing tween; the segment ends only when the count reaches the number
		/// of tweens started for it.
		/// </summary>
		private void CheckAllTweensComplete()
		{
			++completeTweenCounter;
			if( completeTweenCounter >= currentTweens.Count )
			{
				createNextTweens();
			}
		}
	}
}
