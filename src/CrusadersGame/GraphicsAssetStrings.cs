/*
 * Names sprite graphics by compile-time constants whose values match their own names, so callers
 * can pass sprite names without string literals. There are two holders: the flat
 * GraphicsAssetStrings and the nested Ref.sp.
 */
namespace CrusadersGame
{
	/// <summary>
	/// Sprite names of shared UI graphics.
	/// </summary>
	public static class GraphicsAssetStrings
	{
		public const string UI_Tab = "UI_Tab";
		public const string ContainerBox1 = "ContainerBox1";
		public const string ContainerBox2 = "ContainerBox2";
		public const string BGThick_Solid_BreakLineHorz = "BGThick_Solid_BreakLineHorz";
		public const string Achievement_EffectBanner = "Achievement_EffectBanner";
		public const string AchievementIcon_Container = "AchievementIcon_Container";
		public const string AchievementIcon_Container_Flair = "AchievementIcon_Container_Flair";
	}

	/// <summary>
	/// Sprite names, under sp.
	/// </summary>
	public static class Ref
	{
		/// <summary>
		/// The nested class gives the access path Ref.sp.Name.
		/// </summary>
		public static class sp
		{
			public const string Button_SimpleYellow = "Button_SimpleYellow";
			public const string Icon_ScrollArrow = "Icon_ScrollArrow";
			public const string UI_Inventory_ItemBox = "UI_Inventory_ItemBox";
		}
	}
}
