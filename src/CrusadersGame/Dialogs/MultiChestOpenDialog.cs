/*
 * Runs the multi-chest opening: loot from many chests is sorted into a grid of slots, one per
 * distinct loot type, and the slots fill with cards flying out of a spinning chest. Show groups
 * the loot with CalculateAllCards, sizes the grid, prepares the slots and initialises chestSpin.
 * The spin starts only after both the slide-in (FinishSlide) and chestSpin's ready callback. Each
 * time chestSpin reports new cards, DoMoreCards releases the next chest's share, caching a
 * template image the first time a slot is used. Each slot calls CardDone per arrival, and the
 * close button appears once the spin has finished and every card has arrived.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display.Filters;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.Loot;
using CrusadersGame.User;
using CrusadersGame.Dialogs.MultiChest;

namespace CrusadersGame.Dialogs {
	public class MultiChestOpenDialog : Dialog {
		/// <summary>
		/// Called only through the close button, before Hide.
		/// </summary>
		protected Action callbackFunction;
		
		private Drawable background = new Drawable("TitledBackgroundBoxSolid");
		private Drawable title = new Drawable();
		private DrawableButton closeButton = new DrawableButton("CornerCloseButton", string.Empty);
		/// <summary>
		/// Both must be true before CheckStart begins the spin.
		/// </summary>
		protected bool slideDone, readyDone;
		public float Padding = 15;
		protected List<MultiChestSlot> slots = new List<MultiChestSlot>();
		protected List<UserLootHandler.ChestLootDetails> loot;
		protected int amount;
		protected int chestsLeft;
		protected int lootPerChest;
		/// <summary>
		/// Running count of loot owed to the next chest; whole items are released and any remainder
		/// is carried over.
		/// </summary>
		protected float lootCounter = 0;
		protected int lootShown = 0;
		protected bool waiting;
		/// <summary>
		/// Counts down once per card arrival; CheckDone waits for it to reach 0.
		/// </summary>
		protected int cardsLeft;
		protected ChestTypeDef chestDef;
		public ChestExplosion chestGlow = new ChestExplosion();
		public Drawable cardArea = new Drawable("UIPhone_GeneralBackgroundLightbox");
		public MultiChestSpinAnimation chestSpin = new MultiChestSpinAnimation();
		/// <summary>
		/// Unscaled card size, 220 × 320, used for the grid shape and for cardScale.
		/// </summary>
		protected static Rect cardBounds;
		/// <summary>
		/// Slot index for each loot tag.
		/// </summary>
		protected Dictionary<string, int> baseLootIndexByTag = new Dictionary<string, int>();
		/// <summary>
		/// For each loot item, its slot index; matchCounts holds how many items each slot receives.
		/// </summary>
		protected List<int> matchIndices = new List<int>();
		protected List<int> matchCounts = new List<int>();
		/// <summary>
		/// Cached graphic name per slot, null until that slot's first card is released.
		/// </summary>
		protected List<string> cards = new List<string>();
		protected List<string> lootTags = new List<string>();
		protected List<UserLootHandler.ChestLootDetails> baseLoots;
		public float cardScale = 1;
		protected float gridWidth, gridHeight, availWidth, availHeight;

		protected List<SimpleTimer> timers = new List<SimpleTimer>();
		/// <summary>
		/// Numbers the tags of loot that matches nothing, so each such item gets its own slot.
		/// </summary>
		protected int nextNoMatch = 0;
		protected bool spinDone;


		public MultiChestOpenDialog(Drawable parentClip) : base(parentClip) {
			addChild(background);
			addChild(closeButton);
			DialogWidth = 900;
			DialogHeight = 540;
			
			chestGlow.X = 441;
			chestGlow.Y = 568;
			
			cardArea.NineRect = new Rect(0.6f, 0.4f, 0.61f, 0.41f);
			cardArea.Width = 858;
			cardArea.Height = 469;
			cardArea.X = 20;
			cardArea.Y = 70;
			addChild(chestGlow);

			// chestSpin drives the sequence: OnNewCards releases cards, OnGlow starts the chest
			// explosion and OnComplete marks the spin finished.
			chestSpin.OnNewCards = DoMoreCards;
			chestSpin.OnGlow = ShowGlow;
			cardBounds = new Rect(0, 0, 220, 320);
			chestSpin.OnComplete = SpinDone;
			chestSpin.X = 440;
			chestSpin.Y = 707;
			
			addChild(chestSpin);
			
			title.SetText("Multi-Chest Loot", "Tiamat36", "left");
			addChild(title);
			closeButton.MinimumClickRegionSize = 80;
			background.NineRect = new Rect(0.49f, 0.79f, 0.5f, 0.8f);
			background.Width = DialogWidth;
			background.Height = DialogHeight;

			closeButton.OnClick = OnCloseButtonClicked;
			
			ClickBackgroundToClose = true;
		} // MultiChestOpenDialog
		

		private void OnCloseButtonClicked()
		{
			MakeCallback();
			Hide();
		} // OnCloseButtonClicked
		

		private void MakeCallback() {
			if( callbackFunction != null )
				callbackFunction();
		} // MakeCallback
		

		/// <summary>
		/// CalculateAllCards must run first, because the grid size, the slot count and the per-slot
		/// totals all come from baseLoots and matchCounts.
		/// </summary>
		public void Show(ChestTypeDef chestType, int amount, List<UserLootHandler.ChestLootDetails> loot, Action callbackFunction) {
			this.callbackFunction = callbackFunction;
			timers.Clear();
			spinDone = false;
			waiting = true;
			closeButton.Visible = false;

			slideDone = false;
			readyDone = false;

			Active = true;
			this.loot = loot;

			this.amount = amount;
			chestDef = chestType;

			CalculateAllCards();
			// gridArea compares the card area's aspect ratio with a card's. Example: 858/220 ÷
			// 469/320 ≈ 2.66, so 7 slots give round(√(7/2.66)) = 2 rows and floor(7/2) = 3
			// columns, raised to 4 since 6 < 7. Then availWidth = floor(783/4) = 195, availHeight
			// = floor(424/2) = 212, and cardScale = min(0.886, 0.6625) = 0.6625.
			float gridArea = cardArea.Width / cardBounds.width / (cardArea.Height / cardBounds.height);
			gridHeight = (float)Math.Round(Math.Sqrt(baseLoots.Count / gridArea));
			gridWidth = (float)Math.Floor(baseLoots.Count / gridHeight);
			if( gridHeight * gridWidth < baseLoots.Count )
				gridWidth++;
			availWidth = (float)Math.Floor((cardArea.Width - Padding * (gridWidth + 1)) / gridWidth);
			availHeight = (float)Math.Floor((cardArea.Height - Padding * (gridHeight + 1)) / gridHeight);
			cardScale = Math.Min(availWidth / cardBounds.width, availHeight / cardBounds.height);
			// Integer division: 25 items over 4 chests gives 6; the last chest in DoMoreCards
			// takes whatever is left.
			lootPerChest = loot.Count / amount;
			lootCounter = 0;
			lootShown = 0;
			chestsLeft = amount;
			cardsLeft = loot.Count;
			// Slots are detached but kept in the list, and the list only grows, so earlier
			// instances are reused.
			for( int i = 0; i < slots.Count; i++ ) {
				if( slots[i].Parent != null )
					removeChild(slots[i]);
			}
			for( int i = 0; i < baseLoots.Count; i++ ) {
				MultiChestSlot slot = null;
				if( slots.Count <= i ) {
					slot = new MultiChestSlot();
					slots.Add(slot);
				}
			}
			// Filled from the last index back, so slot 0 is added last and drawn above its
			// neighbours.
			for( int i = baseLoots.Count - 1; i >= 0; i-- ) {
				MultiChestSlot slot = slots[i];
				slot.Init(baseLoots[i], availWidth + Padding * 2, availHeight + Padding * 2, cardBounds.width * cardScale + Padding * 2, cardBounds.height * cardScale + Padding * 2, this, matchCounts[i]);
				// Row-major placement: with gridWidth 4, slot 5 sits in column 1, row 1.
				float slotX = i % gridWidth;
				float slotY = (i - slotX) / gridWidth;
				slot.X = slotX * (availWidth + Padding) + cardArea.X;
				slot.Y = slotY * (availHeight + Padding) + cardArea.Y;				
				slot.OnCardDone = CardDone;
				addChild(slot);
			}
			chestSpin.Init(chestDef, amount, ReadyToSpin);
			title.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("mult_chest_dialog_title"), "Tiamat36", "left");
			
			Layout();
			ShowDialog();
		} // Show

		
		public void Layout() {
			// Centres the title using whichever of Width and TextWidth is larger.
			title.X = (background.Width - Math.Max(title.Width, title.TextWidth)) / 2;
			title.Y = 10;
			closeButton.X = background.Width - closeButton.Width;
			closeButton.Y = 0;
		} // Layout

		/// <summary>
		/// Builds the slots from the loot in three passes. The first records each item's tag and
		/// the first item for each tag. The second sets the slot order, placing an equip and a
		/// disenchant whose tags differ only in that word side by side, equip first. The third
		/// fills in each item's slot and the per-slot counts. Example: first-seen tags
		/// disenchant_X, equip_X and C give slots equip_X 0, disenchant_X 1 and C 2.
		/// </summary>
		protected void CalculateAllCards()
		{
			nextNoMatch = 0;
			matchIndices = new List<int>();
			matchCounts = new List<int>();
			cards = new List<string>();
			baseLootIndexByTag = new Dictionary<string, int>();
            Dictionary<string, UserLootHandler.ChestLootDetails> baseCaches = new Dictionary<string, UserLootHandler.ChestLootDetails>();
            Dictionary<string, UserLootHandler.ChestLootDetails> dupeCaches = new Dictionary<string, UserLootHandler.ChestLootDetails>();
            Dictionary<string, bool> baseExists = new Dictionary<string, bool>();
            List<UserLootHandler.ChestLootDetails> candidateBaseLoots = new List<UserLootHandler.ChestLootDetails>();
            List<string> baseTags = new List<string>();
            lootTags = new List<string>();
			// Calculate all of the base sprites and tags for this chest to cache
			for (int i = 0; i < loot.Count; i++) {
                // Get a key/tag for our chest that does not include loot IDs (just determines type, rarity and action)
                string lootTag = GetLootTag(loot[i]);

                lootTags.Add(lootTag);

                if (!baseExists.ContainsKey(lootTag)) {
                    baseExists[lootTag] = true;
                    candidateBaseLoots.Add(loot[i]);

                    baseTags.Add(lootTag);

                    // One entry per distinct tag, matching the single baseLoots entry each tag
                    // ends up with.
                    cards.Add(null);
                    matchCounts.Add(0);

                    // If we find an equip, cache it to pair it with a disenchant so only the loot distinguishes
                    // the equip as separate from its associated disenchant
                    if (loot[i].CardLootAction == "equip") {
                        // Only the first item of each tag is cached, since this runs inside the
                        // first-seen check.
                        baseCaches[lootTag] = loot[i];
                    }

                    // If we find a disenchant, cache it to later pair it with a likely equip preceding it
                    if (loot[i].CardLootAction == "disenchant") {
                        dupeCaches[lootTag] = loot[i];
                    }
				}

			}

            // Dictionary to track that we've added a particular tag to our base loot or not
            Dictionary<string, bool> baseLootExists = new Dictionary<string, bool>();

            // Collect the unique loot types for our chest
            baseLoots = new List<UserLootHandler.ChestLootDetails>();

            for (int i = 0; i < candidateBaseLoots.Count; i++) {
                UserLootHandler.ChestLootDetails lootDef = candidateBaseLoots[i];
                string lootTag = baseTags[i];
                // Skips a tag already placed as the partner of an earlier equip or disenchant.
                if (baseLootExists.ContainsKey(lootTag) && baseLootExists[lootTag])
                    continue;

                if (lootDef.CardLootAction == "disenchant") {
                    // Replace swaps every occurrence of the word, turning e.g. T_disenchant_5 into
                    // T_equip_5.
                    string equipTag = lootTag.Replace("disenchant", "equip");
                    // Since equips were cached, and always should come before a dupe disenchant, insert it first
                    if (baseCaches.ContainsKey(equipTag)) {
                        baseLootIndexByTag[equipTag] = baseLoots.Count;
                        baseLoots.Add(baseCaches[equipTag]);
                        baseLootExists[equipTag] = true;
                    }
                }


                baseLootIndexByTag[lootTag] = baseLoots.Count;
                baseLoots.Add(lootDef);
                baseLootExists[lootTag] = true;

                // If this is an equip and a dupe was cached, insert it after the equip
                if (lootDef.CardLootAction == "equip") {
                    string dupeTag = lootTag.Replace("equip", "disenchant");
                    if (dupeCaches.ContainsKey(dupeTag)) {
                        baseLootIndexByTag[dupeTag] = baseLoots.Count;
                        baseLoots.Add(dupeCaches[dupeTag]);
                        baseLootExists[dupeTag] = true;
                    }
                }

            }
			for (int i = 0; i < loot.Count; i++)
			{
				string lootTag = lootTags[i];
                // Every tag from the first pass was placed in the second, so this lookup finds
                // each one.
                int lootIndex = baseLootIndexByTag[lootTag];
				matchIndices.Add(lootIndex);
				matchCounts[lootIndex]++;
			}
		} // CalculateAllCards

		/// Build a unique key based on distinctions between a loot type in a chest. We only cache loot
		/// that partially contributes to visual distinction, ignore everything else
		protected string GetLootTag(UserLootHandler.ChestLootDetails lootDef)
		{
                // Characters are grouped by type and rarity only; other cards by type, action and
                // the sum of the three IDs, so an equip with AddLootID 5 and the others 0 gives
                // <type>_equip_5. A zero sum yields a fresh no_match name, giving every such item
                // its own slot.
                CardType type = lootDef.ChestCardType;
                string lootTag = type + "_";
                if (type == CardType.CHARACTER)
                    return lootTag + (int)lootDef.CardRarity;

                else
                {
                    int id = lootDef.AddLootID + lootDef.DisenchantLootID + lootDef.AddBuffID;
                    if (id != 0)
                    {
                        return lootTag + lootDef.CardLootAction + "_" + id;
                    }
                }
                return "no_match_" + nextNoMatch++;
		} // GetLootTag

        /// Find the matching tag index for a reward. Each loot type is guaranteed to have one cached tag
        protected int FindMatch(UserLootHandler.ChestLootDetails lootDef)
        {
            // Returns the first baseLoots index with the same type plus, for characters, the same
            // rarity, or otherwise the same nonzero ID sum and action; returns -1 when none fits.
            CardType type = lootDef.ChestCardType;

            for (int i = 0; i < baseLoots.Count; i++)
            {
                UserLootHandler.ChestLootDetails candidate = baseLoots[i];
                CardType candidateType = candidate.ChestCardType;
                if (type == candidateType)
                {
                    if (type == CardType.CHARACTER)
                    {
                        if (candidate.CardRarity == lootDef.CardRarity)
                            return i;
                    }
                    else
                    {
                        int id = lootDef.AddLootID + lootDef.DisenchantLootID + lootDef.AddBuffID;
                        int candidateId = candidate.AddLootID + candidate.DisenchantLootID + candidate.AddBuffID;
                        if (id != 0 && candidateId != 0 && id == candidateId && lootDef.CardLootAction == candidate.CardLootAction)
                        {
                            return i;
                        }

                    }
                }
            }

            return -1;
        } // FindMatch

		/// <summary>
		/// Releases one chest's share: with 25 items, 4 chests and lootPerChest 6, the calls
		/// release 6, 6 and 6, and then 7 as the last chest takes the remainder. Cards fly 0.07
		/// apart, the first one at once without a timer.
		/// </summary>
		protected void DoMoreCards() {
			lootCounter += lootPerChest;
			int amount = (int)Math.Floor(lootCounter);
			lootCounter -= amount;
			if( chestsLeft == 1 ) {
				amount = loot.Count - lootShown;
			}
			float delay = 0;
			for( int i = lootShown; i < lootShown + amount; i++ ) {
                int index = matchIndices[i];
				UserLootHandler.ChestLootDetails lootDef = baseLoots[index];
				// For a slot's first card, builds a full ChestCard as a template, renders it to a
				// cached image and hands that image to the slot before the card flies.
				if( cards[index] == null ) {
                    // Create base graphic that we use as a template for the rest, and cache it 
                    var card = new ChestCard();
                    card.Init(lootDef);

                    if (lootDef.CardLootAction == "disenchant")
                        card.ShowDuplicateStamp();
					CacheCard(card, index);
				}
				if( delay == 0 ) {
					slots[index].FlyCard(i);
				} else {
					DelayCard(slots[index], delay, i);
				}
				delay += 0.07f;
			}
			lootShown += amount;
			chestsLeft--;
		} // DoMoreCards

		protected void DelayCard(MultiChestSlot slot, float delay, int lootIndex) {
			// Fires slot.FlyCard after the delay; the timer stays in timers until the next Show
			// clears it.
			SimpleTimer timer = new SimpleTimer(delay, () => slot.FlyCard(lootIndex));
			timers.Add(timer);
		}

		/// <summary>
		/// Renders the scaled card to a cached graphic, trimming 10 × cardScale from each edge
		/// (about 6.6 at scale 0.6625). For a no-match loot, GetLootTag returns a new name here
		/// rather than the one stored in lootTags.
		/// </summary>
		protected void CacheCard(ChestCard card, int baseIndex) {
			card.ScaleX = cardScale;
			card.ScaleY = cardScale;
			float padding = 10;
			padding *= cardScale;
			ChestCardDef cardDef = card.GetLootDef();

			string lootTag = GetLootTag(baseLoots[baseIndex]);
			string graphicName = CacheHelper.Cache(card, new Rect(-card.Width / 2 + padding, -card.Height / 2 + padding, card.Width - padding * 2, card.Height - padding * 2), lootTag);
			
			cards[baseIndex] = graphicName;
			// The slot updates its stacked images and any fly cards in use.
			slots[baseIndex].UpdateBitmapData(graphicName);
		} // CacheCard

		protected void ShowGlow() {
			chestGlow.StartExplosion();
		} // ShowGlow

		protected void CardDone(int i) {
			cardsLeft--;
			CheckDone();
		} // CardDone

		protected void SpinDone() {
			spinDone = true;
		} // SpinDone


		protected void CheckDone() {
			if( spinDone && cardsLeft == 0 ) {
				waiting = false;
				closeButton.Visible = true;
			}
		} // CheckDone

		public override void FinishSlide() {
			base.FinishSlide();
			slideDone = true;
			CheckStart();
		} // FinishSlide

		protected void ReadyToSpin() {
			readyDone = true;
			CheckStart();
		} // ReadyToSpin

		protected void CheckStart() {
			if( slideDone && readyDone ) {
				// Resets both shared sound timestamps so that the first card of this opening
				// passes their timer checks.
				MultiChestSlotFlyCard.NextSoundTime = 0;
				MultiChestSlot.NextCardSound = 0;
				chestSpin.Start();
			}
		} // CheckStart

		public override void Update(float timeElapsed)
		{
			// Only chestSpin is advanced from here.
			chestSpin.Update(timeElapsed);
		} // Update
	} // MultiChestOpenDialog
} // CrusadersGame.Dialogs
