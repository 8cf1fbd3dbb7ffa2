/*
 * Inherited integer layer for a drawable, defaulting to 0 and never combined; each change of the
 * real value goes straight to the owner's sprite through SetLayer, and Equal is plain integer
 * equality.
 */
namespace UnityGameEngine.Display.DrawableProperties
{
    public class UnityLayer : DrawableInheritedProperty<int>
	{
		public UnityLayer(Drawable owner) : base(owner) { }

        public override bool CanCombine { get { return false; } }

        public override int DefaultValue
        {
            get { return 0; }
        }

        public override DrawableInheritedProperty<int> FromDrawable(Drawable clip)
        {
            return clip.GetLayerProperty();
        }

        public override void RealValueUpdated(int oldValue, int newValue)
        {
            owner.GetSprite().SetLayer(newValue);
        }

        public override bool Equal(int v1, int v2)
        {
            return v1 == v2;
        }
    }
}
