/*
 * Section heading row for the achievements list: it drops the list item's usual children and shows
 * a centred title over an underline at 95% of the width, left-aligned and full width on console.
 */
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.Achievements
{
	public class AchievementsListHeader : AchievementsListItem
	{
		private Drawable underline = new Drawable(GraphicsAssetStrings.BGThick_Solid_BreakLineHorz);
		private Drawable text = new Drawable();

		public AchievementsListHeader()
		{
			RemoveAllChildren();
			underline.NineRect = Drawable.DefaultNineRect;
			this.addChild(underline);
			this.addChild(text);
			IsHeader = true;
		}

		/// <summary>
		/// For width 400 the underline is 380 wide at X 10, placed directly below the text.
		/// </summary>
		public void Init(string titleText, int width, int height)
		{
			underline.Width = (int)(width * .95f);
			underline.X = (width - underline.Width) / 2;
			text.SetText(titleText, "Tiamat26");
			text.X = (width - text.TextWidth) / 2;
			text.Y = (height - text.TextHeight) / 2;
			underline.Y = text.Y + text.TextHeight;

			if (GameSettings.IsConsole)
			{
				text.X = 0;
				underline.Width = width;
				underline.X = 0;
			}
		}
	}
}
