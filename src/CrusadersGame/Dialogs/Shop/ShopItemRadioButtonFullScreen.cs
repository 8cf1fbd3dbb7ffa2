/*
 * Full-screen variant of the offer button, with a phone-style background, bigger fonts and a 252
 * by 70 size. Its layout stacks the texts centred instead of placing them side by side. The base
 * constructor calls the virtual LoadProperties, so this class's fonts apply if it is the first to
 * fill the shared dictionary.
 */
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.Shop
{
	public class ShopItemRadioButtonFullScreen:ShopItemRadioButton
	{
		public ShopItemRadioButtonFullScreen()
		{
			background.LoadFromGraphicName("UIPhone_GenericGreenButton");
			backgroundHighlight.LoadFromGraphicName("UIPhone_GenericGreenButton");
		}
		
		protected override float radioButtonWidth {get{return 252f;}}
		protected override float radioButtonHeight {get{return 70f;}}
		
		protected override int HoveredFrame {get{return 2;}}
		
		/// <summary>
		/// Centres the old quantity at the top, the quantity below it and the price under that. The
		/// sale version moves the quantity down 8 to Y 13 and the price up 4, to 13 + text height -
		/// 9.
		/// </summary>
		public override void Layout(float width, float height)
		{		
			background.Width = width;
			background.Height = height;
			backgroundHighlight.Width = width;
			backgroundHighlight.Height = height;
			float leftMargin = 0;
						
			// leftMargin is 0, so each text is simply centred on the background width.
			prevNameText.X = leftMargin + (background.Width - leftMargin - prevNameText.TextWidth) / 2;
			prevNameText.Y = 1;
			cross.X = prevNameText.X + (prevNameText.TextWidth - cross.Width)/2;
			cross.Y = prevNameText.Y + (prevNameText.TextHeight - cross.Height)/2;			
			
			int adjust = 0;
			if (showSaleVersion)
				adjust = 8;
			nameText.X = leftMargin + (background.Width - leftMargin - nameText.TextWidth) / 2;
			nameText.Y = 5 + adjust;
			costText.X = leftMargin + (background.Width - leftMargin - costText.TextWidth) / 2;
			costText.Y = nameText.Y + nameText.TextHeight - 5 - adjust / 2;
			costGraphic.X = costText.X - costGraphic.MaxWidth;
			costGraphic.Y = costText.Y + (costText.TextHeight - costGraphic.MaxHeight) / 2 ;
		}
		
		public override void LoadProperties()
		{
			if (properties == null)
			{
				properties = new System.Collections.Generic.Dictionary<string, string>{{"prevFont", "Tiamat18"}, {"nameFont", "Tiamat26"}, {"costFont", "Tiamat20"}};
			}
		}
		protected override void CalculateFrame()
		{
			base.CalculateFrame();
		}
	}
}
