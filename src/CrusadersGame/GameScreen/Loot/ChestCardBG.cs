/*
 * Layers a card face, rarity jewel, shine effect and rarity border into one card background, with
 * static tables giving a fill and a border color for each rarity value. SetRarity, also reached
 * through Init, picks each layer's frame, and StartShine and StopShine drive the shine.
 */
using CrusadersGame.Defs;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Loot
{
	public class ChestCardBG : Drawable
	{
		public static Color[] BorderColors { get { return borderColors; } }
		/// <summary>
		/// Indexes by the rarity's integer value, which must stay below the table length of six.
		/// </summary>
		public static Color GetRarityColor(Rarity rarity) { return colors[(int)rarity]; }
		public static Color GetRarityBorderColor(Rarity rarity) { return borderColors[(int)rarity]; }

		private static Color[] colors = new Color[] { new Color(0.8f, 0.8f, 0.8f, 1), new Color(1, 1, 1, 1), new Color(0f, 0.624f, 0, 1), new Color(0.059f, 0.431f, 0.729f, 1), new Color(0.624f, 0, 1, 1), new Color(1, 0.86f, 0, 1) };
		private static Color[] borderColors = new Color[] { new Color(0.8f, 0.8f, 0.8f, 1), new Color(0.8f, 0.8f, 0.8f, 1), new Color(83f / 255f, 225f / 255f, 5f / 255f, 1), new Color(42f / 255f, 140f / 255f, 250f / 255f, 1), new Color(162f / 255f, 5f / 255f, 1, 1), new Color(1, 0.6f, 0, 1) };

		protected Drawable frontBackground = new Drawable("CardFront");
		protected Drawable rarityBorder = new Drawable("CardFront_Border");
		protected Drawable rarityJewel = new Drawable("Card_RarityGem");

		protected HighTierCardShine shine = new HighTierCardShine();
		protected Drawable shineMask = new Drawable("CardFront_ShineMask");

		public ChestCardBG() : base()
		{
			AdditionalMouseRect = new Rect(0, 0, rarityBorder.Width, rarityBorder.Height);
			MouseChildren = false;

			// The addChild order is the draw order, so the border is drawn over the shine sweep.
			addChild(frontBackground);
			addChild(rarityJewel);
			addChild(shine);
			addChild(rarityBorder);

			rarityJewel.X = 100;
			rarityJewel.Y = 175;
		}

		public void SetRarity(Rarity rarity, Shininess shininess)
		{
			// These sequences are one below the rarity value, so rarity value 1 uses sequence 0;
			// the shininess sequence below has no such offset.
			rarityBorder.SetSequence((int)rarity - 1);
			rarityJewel.SetSequence((int)rarity - 1);
			rarityJewel.StopAtEnd = true;

			if (rarityJewel.TotalFrames > 1)
			{
				// With flashing disabled, an animated jewel holds frame 0; otherwise it plays
				// once, and StopAtEnd keeps its last frame.
				if (UserOptions.DisableFlashingEffects)
					rarityJewel.gotoAndStop(0);
				else
					rarityJewel.gotoAndPlay(0);
			}

			frontBackground.SetSequence((int)shininess);
		}
		
		public void StartShine()
		{
			shine.Start();
		}

		public void StopShine()
		{
			shine.Stop();
		}

		public void Init(Rarity rarity = Rarity.Common, Shininess shininess = Shininess.Bronze)
		{
			SetRarity(rarity, shininess);
		}

		public Rect GetBounds()
		{
			return rarityBorder.GetBounds();
		}
	}
}
