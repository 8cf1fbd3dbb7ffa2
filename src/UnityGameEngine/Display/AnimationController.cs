/*
 * Applies a list of Animations to one Drawable. It keeps a base transform captured from the
 * drawable, and each frame adds the active animations' position and rotation offsets and
 * multiplies their scales onto that base. The result is written back to the drawable, and inactive
 * animations are removed afterwards. SetDrawable registers or unregisters the per-frame update
 * with EnterFrameManager.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;

namespace UnityGameEngine.Display
{
	public class AnimationController
	{
		private Drawable drawable;
		
		public float X;
		public float Y;
		public float Rotation;
		public float ScaleX = 1;
		public float ScaleY = 1;
				
		List<Animation> animations = new List<Animation>();

		public bool cleanup;

		public AnimationController()
		{
			
		}

		public void SetDrawable(Drawable drawable)
		{
			// On detaching, the base transform is written back, so no animation offsets are left
			// on the drawable.
			if(this.drawable != null && drawable == null)
			{
				this.drawable.X = X;
				this.drawable.Y = Y;
				this.drawable.ScaleX = ScaleX;
				this.drawable.ScaleY = ScaleY;
				this.drawable.Rotation = Rotation;
			}
			
			this.drawable = drawable;
			
			if(drawable != null)
			{
				X = drawable.X;
				Y = drawable.Y;
				ScaleX = drawable.ScaleX;
				ScaleY = drawable.ScaleY;
				Rotation = drawable.Rotation;
				
				EnterFrameManager.Instance.Add(this, Update);
			}
			else
			{
				EnterFrameManager.Instance.Remove(this);
			}
		}
		
		public void Update(float timeElapsed)
		{
			if(drawable == null)
				return;
				
			// Each frame starts from the base transform, so offsets never build up: a base X of
			// 100 with offsets 3 and -1 gives 102.
			float rot = Rotation;
			float X = this.X;
			float Y = this.Y;
			float ScaleX = this.ScaleX;
			float ScaleY = this.ScaleY;
					
			for (int i = 0; i < animations.Count; ++i) 
			{
				Animation anim = animations[i];
				
				if(anim.Active)
				{
					anim.Update(timeElapsed);
					
					X += anim.X;
					Y += anim.Y;
					ScaleX *= anim.ScaleX;
					ScaleY *= anim.ScaleY;
					rot += anim.Rotation;
				}
			}
			
			// Pruning comes after summing, so an animation that completes inside its Update still
			// adds that frame's offsets.
			CleanUpAnimations();
				
			if(drawable != null)
			{
				drawable.X = X;
				drawable.Y = Y;
				drawable.ScaleX = ScaleX;
				drawable.ScaleY = ScaleY;
				drawable.Rotation = rot;
			}
		}

		public void RemoveAllAnimations()
		{
			// Detaching first restores the drawable's base transform before the list is emptied.
			SetDrawable(null);
			animations.Clear();
		}
		
		public void CleanUpAnimations()
		{
			// Walks backward so that removals do not shift entries that have not been checked yet.
			for (int i = animations.Count-1; i >= 0; --i) 
			{
				if(!animations[i].Active)
				{
					animations.Remove(animations[i]);					
				}
			}
		}

		public void AddAnimation(Animation animation)
		{
			// No duplicate check is made, so the same animation can be added more than once.
			animations.Add(animation);
		}
		
		public void RemoveAnimation(Animation animation)
		{
			animations.Remove(animation);
		}
	}
}
