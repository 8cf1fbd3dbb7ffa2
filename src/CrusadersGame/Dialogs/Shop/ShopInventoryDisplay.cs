/*
 * Shows a boxed strip with up to two icon-and-count pairs, the left pair from the left edge and
 * the right pair from the middle. The constructor adds every part. SetIcons and SetCounts then
 * attach or detach each icon or text. Layout places everything from the box size. Call Layout
 * after the counts are set, since it reads the text heights.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Shop
{
	public class ShopInventoryDisplay:Drawable
	{
		Drawable background = new Drawable("ContainerBox1");
		UniformScaledGraphic iconLeft = new UniformScaledGraphic();
		UniformScaledGraphic iconRight = new UniformScaledGraphic();
		DropShadowText textLeft = new DropShadowText();
		DropShadowText textRight = new DropShadowText();
		
		public ShopInventoryDisplay(int leftIconSize = 26, int rightIconSize = 26, string leftIconName = "", string rightIconName = "")
		{
			background.NineRect = Drawable.DefaultNineRect;
			iconLeft.SetSize(leftIconSize, leftIconSize);
			iconRight.SetSize(rightIconSize, rightIconSize);
			if (leftIconName != string.Empty)
				iconLeft.SetGraphicByName(leftIconName);
			
			if (rightIconName != string.Empty)
 				iconRight.SetGraphicByName(rightIconName);
			
			addChild(background);
			addChild(iconLeft);
			addChild(iconRight);
			addChild(textLeft);
			addChild(textRight);
		}
		
		/// <summary>
		/// An ID of -1 detaches that side. Hiding the left icon also detaches the left text, though
		/// a later SetCounts with a left count attaches that text again.
		/// </summary>
		public void SetIcons(int leftGraphicID = -1, int rightGraphicID = -1)
		{
			if (leftGraphicID != -1)
			{
				iconLeft.SetGraphicByID(leftGraphicID);
				addChild(iconLeft);
				addChild(textLeft);
			}
			else
			{
				removeChild(iconLeft);
				removeChild(textLeft);
			}
			if (rightGraphicID != -1)
			{
				
				iconRight.SetGraphicByID(rightGraphicID);
				addChild(iconRight);
			}
			else
			{
				removeChild(iconRight);
			}
		}
		
		/// <summary>
		/// An empty count detaches its text. A non-empty count sets the text and attaches it again.
		/// </summary>
		public void SetCounts(string leftCount = "", string rightCount = "", string font = "Verdana10")
		{
			if(leftCount != string.Empty)
			{
				textLeft.SetText(leftCount, font);
				addChild(textLeft);
			}
			else
			{
				removeChild(textLeft);
			}
			if(rightCount != string.Empty)
			{
				textRight.SetText(rightCount, font);
				addChild(textRight);
			}
			else
			{
				removeChild(textRight);
			}
		}
		
		/// <summary>
		/// Centres each part vertically and lays them out left to right. With width 200 and icons
		/// whose MaxWidth is 26, the left icon is at 8, its text at 8 + 26 + 4 = 38, the right icon
		/// at 104 and its text at 134.
		/// </summary>
		public void Layout(int width, int height)
		{
			background.Width = width;
			background.Height = height;
			iconLeft.Y = (height - iconLeft.MaxHeight) / 2;
			iconRight.Y = (height - iconRight.MaxHeight) / 2;
			textLeft.Y = (height - textLeft.TextHeight) / 2;
			textRight.Y = (height - textRight.TextHeight) / 2;
			int halfWidth = width/2;
			iconLeft.X = 8;
			textLeft.X = iconLeft.X + iconLeft.MaxWidth + 4;
			iconRight.X = halfWidth + 4;
			textRight.X	= iconRight.X + iconRight.MaxWidth + 4;
		}
	}
}
