/*
 * Inherited opacity that multiplies down the tree: the effective alpha is the own value times the
 * parent's, e.g. 0.5 under a parent at 0.8 gives 0.4.
 */
using UnityEngine;

namespace UnityGameEngine.Display.DrawableProperties
{
	public class Alpha : DrawableInheritedProperty<float>
	{
		public Alpha(Drawable owner) : base(owner)
		{
		}
		
		public override bool CanCombine
		{
			get {
				return true;
			}
		}
		
		public override float Combine(float parent, float child)
		{
			return parent*child;
		}
		
		public override DrawableInheritedProperty<float> FromDrawable(Drawable clip)
		{
			return clip.GetAlphaProperty();
		}

		public override float DefaultValue
		{
			get
			{
				return 1.0f;
			}
		}
		
		/// <summary>
		/// Setting exactly 1.0 clears instead, which gives the same result as multiplying by 1.
		/// </summary>
		public override bool RecognizeAsClearValue (float value)
		{
			return value == 1.0f;
		}

		public override bool Equal(float v1, float v2)
		{
			return v1 == v2;
		}
	}
}
