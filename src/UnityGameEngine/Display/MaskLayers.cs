namespace UnityGameEngine.Display
{
	// Named mask layers: the int that Drawable.SetMask and ScrollWindow.SetMaskLayer take. Drawables
	// masked by a mask share its layer, so each name has a layer no other mask uses.

	public static class DrawableMask
	{
		public enum MaskType { Mask_Left_Right_Top = 7 }

		public static class MaskTypes
		{
			public const int NativeMask = 18;
		}
	}

	public static class MaskableID
	{
		public const int BASE = 19;
	}

	public static class ArtDef
	{
		public static class MaskCutout
		{
			public const int BLUR_DARK = 21;
		}
	}

	public static class PhysicalCamera
	{
		public enum CameraLayer { UI = 5 }
	}
}
