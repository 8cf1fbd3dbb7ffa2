/*
 * Inherited greyscale flag, false by default; a Drawable uses its own value if set, else its
 * parent's. Combine throws, but RedoSubtree only calls it when CanCombine is true.
 */
using UnityEngine;
using System;

namespace UnityGameEngine.Display.DrawableProperties
{
	public class Greyscale : DrawableInheritedProperty<bool>
	{
		public Greyscale(Drawable owner) : base(owner)
		{
		}
		
		public override bool CanCombine
		{
			get {
				return false;
			}
		}
		
		public override bool DefaultValue
		{
			get {
				return false;
			}
		}

		public override bool Combine(bool parent, bool child)
		{
			throw new NotSupportedException();
		}
		
		public override DrawableInheritedProperty<bool> FromDrawable(Drawable clip)
		{
			return clip.GetGreyscaleProperty();
		}
		
		public override bool Equal(bool v1, bool v2)
		{
			return v1 == v2;
		}

	}
}
