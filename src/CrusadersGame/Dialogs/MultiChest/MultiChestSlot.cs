/*
 * Draws one slot of the multi-chest grid: a stack of identical card images for one loot type, with
 * an "x N" count beside it. Each time the dialog shows, it calls Init and passes the cached card
 * image through UpdateBitmapData. It then calls FlyCard once per loot item. A pooled
 * MultiChestSlotFlyCard carries the image from the chest glow to the slot centre. On arrival,
 * AddCard may stack a new image, updates the count, flashes rare cards and reports back through
 * OnCardDone. Hovering over the slot shows a ChestCard preview on the UI layer beside it.
 */
using UnityGameEngine.Display;
using UnityGameEngine.Core;
using System;
using System.Collections.Generic;
using CrusadersGame.GameScreen.Loot;
using CrusadersGame.User;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.MultiChest {
	public class MultiChestSlot : Drawable {

		/// <summary>
		/// Pool of flying cards; FlyCard reuses the first one whose InUse flag is false before it
		/// creates another.
		/// </summary>
		protected List<MultiChestSlotFlyCard> flyCards = new List<MultiChestSlotFlyCard>();
		/// <summary>
		/// The shadow is added before the text so it draws beneath it; AddCard inserts card images
		/// at NumChildren - 2 to keep them under these two.
		/// </summary>
		private Drawable countText = new Drawable();
		private Drawable countTextShadow = new Drawable();
		protected List<Drawable> cardGraphics = new List<Drawable>();
		protected float totalWidth, totalHeight, cardWidth, cardHeight;
		string cardCacheGraphicName = string.Empty;
		protected int numCards = 0;
		protected MultiChestOpenDialog parentDialog;
		protected int totalCount;
		/// <summary>
		/// Diagonal step in pixels between stacked images: 3 for up to 3 matching items, 2 for 4 to
		/// 8, and 1 above 8.
		/// </summary>
		protected int offsetAmount;
		/// <summary>
		/// Shared by all slots and reset to 0 by the dialog before each spin.
		/// </summary>
		public static int NextCardSound = 0;
		Drawable debug = new Drawable();

		protected UserLootHandler.ChestLootDetails lootDef;

		protected ChestCard hoverCard;

        EffectGlowBoxFlash flash;

		public MultiChestSlot() {
			addChild(countTextShadow);
			addChild(countText);
			Events.MouseEnter += RollOver;
			Events.MouseExit += RollOut;
			MouseUpdater.Instance.MouseDown += HideRollOver;
			Events.MouseClick += RollOver;
			MouseChildren = false;
		}

		/// <summary>
		/// Prepares the slot for reuse. It removes the previous show's images and clears the
		/// graphic name, so PositionCard leaves cards unplaced until UpdateBitmapData supplies a
		/// name.
		/// </summary>
		public void Init(UserLootHandler.ChestLootDetails lootDef, float totalWidth, float totalHeight, float cardWidth, float cardHeight, MultiChestOpenDialog parentDialog, int totalCount) {
			AdditionalMouseRect = new Rect(0, 0, totalWidth, totalHeight);
			numCards = 0;
			this.lootDef = lootDef;
			this.parentDialog = parentDialog;
			this.totalCount = totalCount;
			hoverCard = null;
			offsetAmount = 3;
			if( totalCount > 3 )
				offsetAmount = 2;
			if( totalCount > 8 )
				offsetAmount = 1;
				
			countText.SetText(string.Empty, "Verdana12", "left");
			countTextShadow.SetText(string.Empty, "Verdana12", "left");
			countTextShadow.SetTint(UnityEngine.Color.black);
			for( int i = 0; i < cardGraphics.Count; i++ ) {
				removeChild(cardGraphics[i]);
			}
			cardGraphics.Clear();

			this.totalWidth = totalWidth;
			this.totalHeight = totalHeight;
			this.cardWidth = cardWidth;
			this.cardHeight = cardHeight;
			
			cardCacheGraphicName = string.Empty;
		} // Init

		/// <summary>
		/// The preview only appears once an image has landed. Example: a slot at global x 700 with
		/// totalWidth 200 and a 220-wide preview on a 1000-wide screen gives x = 905, which
		/// overflows, so x = 700 - 220 - 5 = 475 and the centre X is 585.
		/// </summary>
		protected void RollOver(Drawable d) {
			if( cardGraphics.Count > 0 ) {
				if( hoverCard == null ) {
					hoverCard = new ChestCard();
					hoverCard.Init(lootDef);
					hoverCard.MouseEnabled = false;
					hoverCard.MouseChildren = false;
					if (hoverCard.GetLootDef().CardLootAction == "disenchant")
						hoverCard.ShowDuplicateStamp();
				}
				VectorD global = LocalToGlobal(new VectorD());
				double x = global.x + totalWidth + 5;
				if( x + hoverCard.FullWidth > GameSettings.ScreenWidth )
					x = global.x - hoverCard.FullWidth - 5;
				hoverCard.X = (float)(x + hoverCard.FullWidth / 2);
				hoverCard.Y = (float)Math.Max(hoverCard.FullHeight / 2, Math.Min(GameSettings.ScreenHeight - hoverCard.FullWidth / 2, global.y + totalHeight / 2));
				UnityGameEngine.Dialogs.DialogManager.Instance.GetUILayer().addChild(hoverCard);
			}
		} // RollOver

		private void HideRollOver(Vector2 e)
		{
			this.RollOut(null);
		}

		// Hides a rolled over card
		protected void RollOut(Drawable d) {
			if( hoverCard != null && hoverCard.Parent != null ) {
				hoverCard.Parent.removeChild(hoverCard);
			}
		} // RollOut

		/// Update the cached image to be used for the cards when flying to the surface
		public void UpdateBitmapData(string cardCacheGraphicName) {
			this.cardCacheGraphicName = cardCacheGraphicName;
			// Update each card with new bitmap data
			for( int i = 0; i < cardGraphics.Count; i++ ) {
				cardGraphics[i].LoadFromGraphicName(cardCacheGraphicName, -1, -1);
			}

			// Update any fly cards with the latest cache as well
			foreach( var card in flyCards )
				card.UpdateBitmapData(cardCacheGraphicName);
		} // UpdateBitmapData

		/// Have a new card fly to the surface to join our slot stack
		public void FlyCard(int index) {
			// Pull a new fly graphic into use if possible
			MultiChestSlotFlyCard card = null;
			for( int i = 0; i < flyCards.Count; i++ ) {
				if( !flyCards[i].InUse ) {
					card = flyCards[i];
					break;
				}
			}
			if( card == null ) {
				card = new MultiChestSlotFlyCard();
				flyCards.Add(card);
			}
			// Reassigned on every use so that a reused fly card reports this call's loot index.
			card.OnComplete = (MultiChestSlotFlyCard c) => FlyCardComplete(c, index);
			// Coordinates are in the dialog's space: from the chest glow to this slot's centre,
			// with a duration of .3.
			card.Init(cardCacheGraphicName, parentDialog.chestGlow.X, parentDialog.chestGlow.Y, X + totalWidth / 2, Y + totalHeight / 2, .3f, cardWidth, cardHeight);

			parentDialog.addChild(card);
		} // FlyCard

		protected void FlyCardComplete(MultiChestSlotFlyCard card, int index) {
			card.InUse = false;
			if( card.Parent != null )
				parentDialog.removeChild(card);
			AddCard(index);
		} // FlyCardComplete

		/// Add a card to a slot once it has flown into place. Optimize out cards that would overlap.
		protected void AddCard(int index) {
			bool showNewGraphic = totalCount <= 10;
			if( totalCount > 10 ) {
				if( numCards <= 15 )
					showNewGraphic = (numCards % 2 == 0);
				else
					showNewGraphic = (numCards % 3 == 0);
			}
			if( numCards >= 32 )
				showNewGraphic = false;
			if( showNewGraphic ) {
				Drawable card = new Drawable(cardCacheGraphicName);
				PositionCard(card, cardGraphics.Count);
				cardGraphics.Add(card);
				addChildAt(card, NumChildren - 2);
			}
			numCards++;
			countText.SetText("x" + numCards, "Tiamat16", "left");
			countTextShadow.SetText("x" + numCards, "Tiamat16", "left");

			// Places the count near the bottom-right of the topmost image: the card's right edge
			// shifted by the stack's last offset, less the text width, the padding and 15.
			countText.X = totalWidth - (totalWidth - cardWidth) / 2 - countText.TextWidth + (cardGraphics.Count - 1) * offsetAmount - parentDialog.Padding - 15;
			countText.Y = totalHeight - (totalHeight - cardHeight) / 2 - countText.TextHeight + (cardGraphics.Count - 1) * offsetAmount - parentDialog.Padding - 15;
			countTextShadow.X = countText.X + 2;
			countTextShadow.Y = countText.Y + 2;
			
			
			
			Rarity rarity = lootDef.CardRarity;
			// This is the last image even when none was added this time, so the flash repeats on
			// the top card.
			Drawable newCard = cardGraphics[cardGraphics.Count - 1];
			if (newCard != null && rarity > Rarity.Common) {
                // Show a bursting glow if we're an appropriate rarity
                if (flash == null)
                    flash = new EffectGlowBoxFlash();
                flash.Init(.9f, (int)newCard.Width, (int)newCard.Height, ChestCardBG.GetRarityColor(lootDef.CardRarity),(int)Math.Max(10 , 30 * parentDialog.cardScale),(int) Math.Max(10,30* parentDialog.cardScale));
                flash.Go();
                flash.X = newCard.X;
                flash.Y = newCard.Y;
                addChild(flash);
                flash.OnFinish = FlashFinished;
			}
			// Moves the shared timestamp 350 to 450 timer units ahead, but only once the previous
			// one has passed.
			if (Utils.GetTimer() > NextCardSound)
			{
                NextCardSound = (int)(Utils.GetTimer() + 350 + Utils.RandomDouble() * 100);
            }
			if( OnCardDone != null )
				OnCardDone(index);
		} // AddCard

        private void FlashFinished()
        {
            removeChild(flash);
        } // FlashFinished

        public Action<int> OnCardDone;

		/// <summary>
		/// Centres the image in the slot and shifts it down-right by index × offsetAmount; e.g.
		/// totalWidth 200, cardWidth 180, offsetAmount 2 and index 3 give X = 10 + 6 = 16.
		/// </summary>
		protected void PositionCard(Drawable b, int index) {
			if (cardCacheGraphicName != string.Empty)
			{
                float offset = (float)index * offsetAmount;
                b.X = (totalWidth - cardWidth) / 2 + offset;
                b.Y = (totalHeight - cardHeight) / 2 + offset;
			}
		} // PositionCard
	} // MultiChestSlot
} // CrusadersGame.Dialogs.MultiChest
