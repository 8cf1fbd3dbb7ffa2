/*
 * Draws one queued buff as a rarity-framed 50 px tile with its graphic and an "xN" count with a
 * drop shadow. The count starts at 1 because the constructor's UpdateCountText call raises it from
 * 0.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
	class BuffItem : Drawable
	{
		private BuffDef buffDef;
		private int count;

		private Drawable background = new Drawable("UIPhone_Buff_BuffContainerBox");
		private UniformScaledGraphic buffGraphic = new UniformScaledGraphic(50, 50);
		private Drawable countText = new Drawable();
		private Drawable countTextShadow = new Drawable();

		public BuffItem(BuffDef buffDef)
		{
			addChild(background);
			addChild(buffGraphic);
			// The shadow is added before the text so it draws beneath it.
			addChild(countTextShadow);
			addChild(countText);

			this.buffDef = buffDef;
			this.background.NineRect = new Rect(0.45f, 0.45f, 0.46f, 0.46f);
			background.Width = 50;
			background.Height = 50;
			// Frames are picked as rarity minus one, so rarity 1 shows frame 0.
			background.gotoAndStop((int)buffDef.RarityValue - 1);
			buffGraphic.SetGraphicByID(buffDef.Graphic);
			countTextShadow.Tint = Color.black;
			countText.Tint = Color.white;
			UpdateCountText();
		}

		public BuffDef Def { get { return buffDef; } }

		public int BuffID { get { return buffDef.ID; } }

		public int Count { get { return count; } }

		/// <summary>
		/// Each call adds one to the count and redraws both texts, with the shadow 2 px right of
		/// and below the text.
		/// </summary>
		public void UpdateCountText()
		{
			count++;

			countText.SetText("x" + count, "Tiamat12", "left");
			countTextShadow.SetText(countText.GetText(), "Tiamat12", "left");

			countText.X = 5;
			countText.Y = 5;
			countTextShadow.X = countText.X + 2;
			countTextShadow.Y = countText.Y + 2;
		}

		/// <summary>
		/// Writes to the shared BuffDef, not to this item's own count.
		/// </summary>
		public void ResetBuffUseCount()
		{
			buffDef.buffUseCount = 0;
		}
	}
}
