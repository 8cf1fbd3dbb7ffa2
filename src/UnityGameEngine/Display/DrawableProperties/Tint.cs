/*
 * Inherited tint color for a drawable, with white as both the default and the value treated as
 * clear; values are never combined with a parent's.
 */
using UnityEngine;

namespace UnityGameEngine.Display.DrawableProperties
{
	public class Tint : DrawableInheritedProperty<Color>
	{
		public Tint(Drawable owner) : base(owner) { }

        public override bool CanCombine { get { return false; } }

        public override Color DefaultValue
        {
            get { return Color.white; }
        }

        public override DrawableInheritedProperty<Color> FromDrawable(Drawable clip)
        {
            return clip.GetTintProperty();
        }
        
        public override bool RecognizeAsClearValue(Color value)
        {
            return value == Color.white;
        }
        
        /// <summary>
        /// Compares each channel exactly, while RecognizeAsClearValue uses Color's == operator.
        /// </summary>
        public override bool Equal(Color v1, Color v2)
        {
            return v1.r == v2.r && v1.g == v2.g && v1.b == v2.b && v1.a == v2.a;
        }
    }
}
