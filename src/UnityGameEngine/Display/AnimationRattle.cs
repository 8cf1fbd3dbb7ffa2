/*
 * Rocks the rotation on a sine wave of amplitude maxRotation for the given time, then resets it to
 * 0 and completes. Init does not set Active, so the caller must.
 */
using System; 

namespace UnityGameEngine.Display
{
	public class AnimationRattle : Animation
	{
		private float time;
		private float totalTime;
		
		private float rattle;
		private float maxRotation = 10;
		private float frequency = 1;

		public AnimationRattle()
		{
			Active = false;
			rotation = 0;
		}
		
		public override string Type {
			get {
				return "Rotation";
			}
		}
		
		public void Init(float maxRotation, float time = 0.5f, float frequency = 2)
		{
			totalTime = 0;
			rotation = 0;
			this.maxRotation = maxRotation;
			this.frequency = frequency;
			this.time = time;
		}
		
		public void Complete()
		{
			Active = false;
			if(OnComplete != null)
			{
				OnComplete();
			}
		}
		
		public void Stop()
		{
			Active = false;
			rotation = 0;
		}
		
		public override void Update (float timeElapsed)
		{
			if(Active)
			{
				// The last step can pass time; the reset and completion happen on the next Update.
				if(totalTime < time)
				{
					totalTime += timeElapsed;
					// With maxRotation 10, frequency 2 and totalTime 0.125, this gives 10 *
					// sin(0.5π) = 10.
					rotation = maxRotation * (float)Math.Sin(2 * Math.PI * totalTime * frequency);
				}
				else
				{
					rotation = 0;
					Complete();
				}
			}
		}
	}
}
