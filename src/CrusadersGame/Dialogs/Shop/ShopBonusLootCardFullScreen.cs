/*
 * Variant of ShopBonusLootCard whose Layout moves the text box left of the origin, so it ends at x
 * = 0, and re-centres the bonus text inside it.
 */
using UnityEngine;

namespace CrusadersGame.Dialogs.Shop
{
	public class ShopBonusLootCardFullScreen : ShopBonusLootCard
	{
		public override void Layout(int width, int height)
		{
			base.Layout(width, height);
			this.textBox.X = -this.textBox.Width;
			this.bonusText.X = this.textBox.X + (this.textBox.Width - this.bonusText.TextAreaWidth) / 2f;
		}
	}
}
