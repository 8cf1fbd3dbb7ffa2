/*
 * Moves a Drawable in a straight line from start to target while bouncing it in arcs that get
 * shorter and lower. tween1 drives the horizontal and baseline position over the whole hop.
 * Whenever tween2 is idle, Hop starts a new arc on it, and timer1 ends the hop and calls the
 * finish callback. Init must be called before anything moves.
 */
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using System;

namespace CrusadersGame.GameUtils
{
	public class BounceTween
	{

		// movement speed should be magic number in px/sec
		private const float move_speed = 8f;
		private const float max_bounce_coeff = 4f;
		private const float max_bounce_height = 100f;
		private const float max_bounce_time = 0.5f;
		private const float bounce_decay = 0.1f;


		private Drawable bouncer;

		private SimpleTween tween1 = new SimpleTween();
		private SimpleTween tween2 = new SimpleTween();
		private SimpleTimer timer1 = new SimpleTimer();


		private Vector2 start;
		private Vector2 target;

		private float bHeight = max_bounce_height;
		private float bTime = max_bounce_time;
		private float bDecay = max_bounce_time * bounce_decay;
		private float bCoeff = max_bounce_coeff;

		private int currentBounce;

		private float linearYPosition;

		// dt tween operators
		private float bounceDecay = bounce_decay;
		private float moveSpeed = move_speed;
		private float hopTime = 1f;

		private Action<int> OnBounce = null;
		private Action<Drawable> OnFinish = null;
		
		public BounceTween()
		{

		}
		public void Init(Drawable bouncer, Vector2 start, Vector2 target, float moveSpeed = move_speed, float decayRate = bounce_decay, Action<int> bounceCallback = null, Action<Drawable> finishCallback = null)
		{
			this.bouncer = bouncer;
			this.start = start;
			this.target = target;
			this.moveSpeed = moveSpeed;
			this.bounceDecay = decayRate;
			this.currentBounce = 0;
			
			this.OnBounce = bounceCallback;
			this.OnFinish = finishCallback;
			
			StartHop();
		}
		private void StartHop()
		{
			float distance = (target-start).magnitude;
			
			// For example, 400 px at speed 8 gives 400 / 8 * 0.02 = 1 second.
			hopTime = distance / moveSpeed * 0.02f;
			
			bTime = max_bounce_time;
			bHeight = max_bounce_height;
			bCoeff = max_bounce_coeff;
			// Each arc is shorter than the one before by bDecay; with the default decay of 0.1
			// that is 0.05 s.
			bDecay = bTime * bounceDecay;
			
			linearYPosition = start.y;
			
			tween1.Init(Hop, SimpleTween.EaseLinear, 0, 1, hopTime);
			
			timer1.Start(hopTime, Finished);
		}
		
		private void Finished()
		{
			if (OnFinish != null) {
				OnFinish(this.bouncer);
			}
		}
		
		private void Hop(float f)
		{
			bouncer.X = Mathf.Lerp(start.x, target.x, f);
			linearYPosition = Mathf.Lerp(start.y, target.y, f);
			
			if (!tween2.Active)
			{
				// Capping the arc at timer1.TimeLeft keeps the last arc from outlasting the hop.
				if (bTime > timer1.TimeLeft)
				{
					bTime = timer1.TimeLeft;
				}
				
				// Arc height scales with the square of the arc's length: 0.5 s gives 4, and 0.45 s
				// gives 0.81 * 4 = 3.24.
				bCoeff = HeightCoeff(bTime / max_bounce_time) * max_bounce_coeff;
				
				tween2.Init(Bounce, SimpleTween.EaseLinear, 0, 1, bTime);
				
				bTime -= bDecay;

				// OnBounce is skipped for the first arc; it receives 1 when the second arc starts,
				// then 2, and so on.
				if (currentBounce > 0) {
					if (OnBounce != null) {
						OnBounce(currentBounce);
					}
				}
				currentBounce++;


				if (bTime < 0)
				{
					bTime = 0;
				}
				
				tween2.ForceUpdateCall();
			}
			
		}
		
		private float HeightCoeff(float x)
		{
			return x * x ;
			
		}
		private void Bounce(float x)
		{
			// A parabola that is 0 at x=0 and x=1 and peaks at bCoeff/4 when x=0.5. With bCoeff 4
			// and bHeight 100, the offset taken from the baseline Y reaches 100 px.
			float yOffset = ( - bCoeff * (x-0.5f) * (x-0.5f) + bCoeff / 4f);
			bouncer.Y = linearYPosition - yOffset * bHeight;
		}
	}
}
