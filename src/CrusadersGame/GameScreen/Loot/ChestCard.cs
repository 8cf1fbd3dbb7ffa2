/*
 * Draws one loot card that is opened from a chest: face down it shows a card back, and when
 * clicked it flips to show the item's art, title, level, effect text and duration. Init resets the
 * card so it can be reused for any ChestCardDef, and Layout then places each text block. A flip
 * runs in two halves. The first half scales the width to zero, then the back is swapped for the
 * front, then the width scales back up. A rarity flash runs alongside, and the card only counts as
 * flipped once both the flip and the flash report in. "equip" and "disenchant" cards then show the
 * hero, and disenchant cards add a stamp and a smaller copy of the item being enchanted. Dismiss
 * fades the card out in two timed stages before it is removed and OnDismiss fires.
 */
using UnityEngine;

using System;
using System.Collections.Generic;
using System.Linq;

using UnityGameEngine.Display;
using UnityGameEngine.Display.LiveEffects;
using UnityGameEngine.Utilities;
using UnityGameEngine.GamePad;

using CrusadersGame.User;
using CrusadersGame.Defs;
using static CrusadersGame.GameUtils.UIConstants;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.Dialogs.OpenChest;
using CrusadersGame.Effects;

namespace CrusadersGame.GameScreen.Loot
{
    /// <summary>
    /// Also takes gamepad input: selecting the card gives it an outline, and pressing A flips it.
    /// </summary>
    public class ChestCard : ChestItem, IGamepadElement
    {
        #region Internal Variables

        /// <summary>
        /// Smaller secondary card, created on the first disenchant and reused after that, that
        /// shows the item the duplicate points go into.
        /// </summary>
        protected ChestCard             cardToEnchant;
        protected UniformScaledGraphic  icon;
        protected bool                  dupStampShown;

        /// <summary>
        /// Set when the scale-flip animation has finished; FlipTransitionComplete needs this and
        /// flipFlash before it finishes the flip.
        /// </summary>
        protected bool                  flipFlip;
        /// <summary>
        /// Set when the rarity flash has finished, or straight away for cards of Common rarity or
        /// lower, which have no flash.
        /// </summary>
        protected bool                  flipFlash;
        /// <summary>
        /// True once the front is showing; ToggleMainCardElements(true) sets it, so a card that
        /// Init shows face up also counts as flipped.
        /// </summary>
        protected bool                  flipped;
        /// <summary>
        /// False only while a hero is being shown for an "equip" or "disenchant" card; every other
        /// outcome of FlipDoneInternal sets it true.
        /// </summary>
        protected bool                  actionTaken;

        /// <summary>
        /// True from the click that starts a flip until FlipDoneInternal runs, and hover scaling
        /// and hover effects are skipped while it is set.
        /// </summary>
        private bool                    flipping;
        private bool                    waitingOnEquipText;
        /// <summary>
        /// Set by ShowEnchantingCard when the new card is shinier than the item it duplicates, and
        /// then FlipDoneInternal shows the upgrade stamp instead of the duplicate stamp.
        /// </summary>
        private bool                    silverUpgrade;

        /// <summary>
        /// Seconds for each half of the flip, so a whole flip takes twice this long.
        /// </summary>
        private float                   flipSpeed = 0.2f;

        private float                   internalCardScale = 1f;
        
        /// <summary>
        /// Tracks the hover state even during a flip, so ItemAppeared can apply hover effects to a
        /// card that appears under the cursor.
        /// </summary>
        private bool                    mouseOverBack;
        /// <summary>
        /// Set by FlipCard when a rarity flash is ready; FlipToFrontMidpoint starts the flash and
        /// then clears it.
        /// </summary>
        private bool                    revealInitted;
        /// <summary>
        /// 1 normally and 1.5 on console; GenerateProperties picks the font set by comparing it
        /// with 1.5.
        /// </summary>
        protected float                 cardScale = 1f;
        protected float                 cardIconScale = 1f;

        /// <summary>
        /// Raised once the flip animation reaches the front, before the flash has finished.
        /// </summary>
        public    Action<ChestCard>     OnFlip;
        /// <summary>
        /// Loot from the other chests opened in the same batch; GetDuplicateCardDef searches it for
        /// the item this card duplicates.
        /// </summary>
        public    List<UserLootHandler.ChestLootDetails>     otherChests;
        protected ChestCardDef          lootDef;
        protected HeroDef               hero;

        protected ChestCardBG               background         = new ChestCardBG();
        protected Drawable                  backgroundHolder   = new Drawable();
        protected Drawable                  cardBack           = new Drawable("CardBack");
        protected Drawable                  duplicateStamp     = new Drawable("LootCard_DuplicateStamp");
        protected Drawable                  upgradedStamp      = new Drawable("LootCard_UpgradeStamp");
        protected CardHeroHolder            heroHolder         = new CardHeroHolder();
        protected Drawable                  enchantCardGlow    = new Drawable("Card_EnchantGlow");
        protected Drawable                  iconMask           = new Drawable("CardFront_IconMask");
        protected EffectGlowBoxFlash        reveal             = new EffectGlowBoxFlash();
        protected ChestCardEffects          effects            = new ChestCardEffects();
        protected Drawable                  enchantmentLevelText = new Drawable();
        protected Drawable                  itemTitle          = new Drawable();
        protected OutlineEffect             titleOutline       = new OutlineEffect();
        protected Drawable                  description        = new Drawable();
        protected Drawable                  durationText       = new Drawable();
        protected Drawable                  flavorText         = new Drawable();
        protected Drawable                  effectIncreasedText = new Drawable();
        #endregion

        #region Tweens

        private SimpleTween             flipTween                   = new SimpleTween();
        private SimpleTween             stampTween                  = new SimpleTween();
        private SimpleTween             enchantCardGlowTween        = new SimpleTween();

        private SimpleTimer             delayBeforeFloatTimer       = new SimpleTimer();
        private SimpleTimer             stampTimer                  = new SimpleTimer();
        private SimpleTimer             disappearTimer              = new SimpleTimer();

        private static SimpleTween.TweenFunction Equation_EaseFastSlowFast;
        private static SimpleTween.TweenFunction Equation_FlipToFront;
        private static SimpleTween.TweenFunction Equation_FlipFront;
        private static SimpleTween.TweenFunction Equation_FlipToBack;
        private static SimpleTween.TweenFunction Equation_FlipBack;
        private static SimpleTween.TweenFunction Equation_FloatUpDelay;
        private static SimpleTween.TweenFunction Equation_FloatUp;
        private static SimpleTween.TweenFunction Equation_FloatDown;

        #endregion

        public ChestCard() : base()
        {
            // cardIconScale is still 1 here because the console scale is set at the end of the
            // constructor; on console, Layout resizes the icon afterwards.
            icon = new UniformScaledGraphic(null, (int)(100 * CardIconScale), (int)(100 * CardIconScale), CardIconScale);
            
            SetGameObjectName("ChestCard");

            // Only the card back takes clicks and hover, so these handlers only fire while the
            // card is face down.
            cardBack.Events.MouseDown += CardBackClicked;
            cardBack.Events.MouseEnter += CardBackOver;
            cardBack.Events.MouseExit += CardBackExit;

            // The mouse area is sized from the card back so the front covers the same area that
            // could be clicked.
            backgroundHolder.AdditionalMouseRect = new Rect(0, 0, CardWidth, CardHeight);
            backgroundHolder.MouseChildren = false;

            appearComplete = false;

            Color colorGold = new Color(1f, 219f / 255f, 0f);

            enchantmentLevelText.Tint = new Color(71f / 255f, 71f / 255f, 71f / 255f);
            flavorText.Tint = new Color(213f / 255f, 216f / 255f, 226f / 255f);

            itemTitle.Tint = colorGold;
            description.Tint = colorGold;

            enchantCardGlow.Tint = colorGold;

            effectIncreasedText.Tint = colorGold;

            enchantCardGlow.Additive = true;

            // The console build uses a different mask id for the icon window.
            iconMask.SetMask(16);
            if (GameSettings.IsConsole)
                iconMask.SetMask(17);

            // The icon is drawn only inside iconMask, which clips the art to the card's art
            // window.
            icon.SetMaskedBy(iconMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);

            // The order of these children sets the draw order on the front: background, then mask
            // and icon, then the text blocks on top.
            backgroundHolder.addChild(background);
            backgroundHolder.addChild(iconMask);
            backgroundHolder.addChild(icon);
            backgroundHolder.addChild(enchantmentLevelText);
            backgroundHolder.addChild(itemTitle);
            backgroundHolder.addChild(durationText);
            backgroundHolder.addChild(description);
            backgroundHolder.addChild(flavorText);
            backgroundHolder.addChild(effectIncreasedText);

            if (GameSettings.IsConsole)
            {
                cardScale = 1.5f;
                cardIconScale = 1.5f;
            }
        }

        #region Events

            #region Sizing

                public float CardScale
                {
                    get { return cardScale; }
                }

                public float CardIconScale
                {
                    get { return cardIconScale; }
                }

                public int CardWidth
                {
                    // Taken from the card back, so Layout centres both faces on the same size.
                    get { return (int)(cardBack.Width); }
                }

                public int CardHeight
                {
                    get { return (int)(cardBack.Height); }
                }

                public int FullWidth
                {
                    // The background's bounds times CardScale; the reveal flash and GetWidth use
                    // this size.
                    get { return (int)(background.GetBounds().width * CardScale); }
                }

                public int FullHeight
                {
                    get { return (int)(background.GetBounds().height * CardScale); }
                }

                public UniformScaledGraphic Icon
                {
                    get { return (icon); }
                }

                public override Drawable ClickDrawable
                {
                    get { return (cardBack); }
                }

            #endregion

            #region Init
                
                public ChestCardDef GetLootDef()
                {
                    return (lootDef);
                }

                /// <summary>
                /// Resets a pooled card for new loot. Every tween and timer is stopped first so
                /// that callbacks from the card's last use cannot fire on the new content. With
                /// faceUp the front shows at once and the card counts as flipped; otherwise the
                /// back is added on top. enchantmentLevel null leaves the level line blank.
                /// </summary>
                public void Init(ChestCardDef lootDef, bool faceUp = false, double? enchantmentLevel = null)
                {
                    stampTween.Stop();
                    stampTimer.Stop();
                    delayBeforeFloatTimer.Stop();
                    flipTween.Stop();
                    enchantCardGlowTween.Stop();
                    
                    appearComplete = false;
                    this.lootDef = lootDef;

                    // A face-down card cannot flip until CanShow is set true again; FlipCard
                    // checks it and clears it.
                    CanShow = false;
                    flipped = false;
                    actionTaken = false;
                    flipFlip = false;
                    flipFlash = false;
                    hero = null;

                    MouseChildren = true;
                    MouseEnabled = true;

                    backgroundHolder.ClearMasked();

                    background.Init(lootDef.CardRarity, lootDef.CardShininess);
                    cardBack.SetSequence((int)lootDef.CardShininess, 0, false);
                    // The sheen runs only on shiny or gold cards and only when the user has not
                    // turned off flashing effects.
                    if ((lootDef.CardShininess > 0) && (!UserOptions.DisableFlashingEffects))
                        StartCardSheen();
                    else
                        StopCardSheen();

                    background.ScaleX = CardScale; 
                    background.ScaleY = CardScale; 

                    cardBack.ScaleX = CardScale;
                    cardBack.ScaleY = CardScale;

                    icon.SetGraphicByID(lootDef.CardGraphic, 1);

                    // The font table is static and shared, so it is rebuilt from this card's scale
                    // before any GetProperty call.
                    GenerateProperties();

                    enchantmentLevelText.TextAreaWidth = 120 * CardScale;
                    SetEnchantmentValue(enchantmentLevel);

                    itemTitle.TextAreaWidth = 140 * CardScale;
                    itemTitle.SetText(lootDef.CardName.ToUpper(), GetProperty("titleFont"), "center", 0.75f);
                    // If the title wraps taller than 30, it is set again with the smaller title
                    // font; on console both title fonts are the same.
                    if (itemTitle.TextHeight > 30)
                        itemTitle.SetText(lootDef.CardName.ToUpper(), GetProperty("titleFontSmall"), "center", 0.75f);
                    itemTitle.Tint = ShininessColors.GetColorFromShininess(lootDef.CardShininess);
                    
                    if (lootDef.CardDuration > 0)
                    {
                        // Durations at or above 31536000 show as lasting until the adventure is
                        // complete instead of as a formatted time.
                        if (lootDef.CardDuration >= 31536000)
                            durationText.SetText("Lasts Until Adventure Complete", GetProperty("durationFont"), "left", 1f);
                        else
                            durationText.SetText("Lasts " + Utils.FormatTime(lootDef.CardDuration, true, true), GetProperty("durationFont"), "left", 1f);
                    }
                    else
                    {
                        durationText.SetText(string.Empty, GetProperty("durationFont"), "left", 1f);
                    }

                    description.TextAreaWidth = 160 * CardScale;
                    SetEffectDescription();

                    flavorText.TextAreaWidth = 160 * CardScale;
                    flavorText.SetText(lootDef.CardDescription, GetProperty("flavorFont"), "center", 0.75f);

                    // A null hero here means no hero is shown after the flip, and actionTaken is
                    // set straight away.
                    hero = CrusadersGameDataSet.Instance.GetHeroDefByID(lootDef.CardHeroID);

                    if (faceUp)
                        ToggleMainCardElements(true);
                    else
                    {
                        ToggleMainCardElements(false);
                        addChild(cardBack);
                    }

                    // Stamps, flash and hero holder from the card's last use are taken off before
                    // the new state is built.
                    duplicateStamp.RemoveFromParent();
                    upgradedStamp.RemoveFromParent();
                    reveal.RemoveFromParent();
                    heroHolder.RemoveFromParent();
                    heroHolder.ScaleX = heroHolder.ScaleY = 1f;

                    if (lootDef.CardLootAction.Equals("disenchant"))
                    {
                        // If no item to compare with can be found, the disenchant card falls back
                        // to the plain layout with description and flavor text showing.
                        bool success = ShowEnchantingCard();
                        if (!success)
                        {
                            HideEnchantingCard();
                        }
                    }
                    else
                    {
                        HideEnchantingCard();
                    }

                    disappearTimer.Stop();

                    effects.Init(this);

                    // Runs last so that positions use the text heights set above.
                    Layout(CardWidth, CardHeight);
                }

                /// <summary>
                /// Builds the effect text. With no effect source it uses the card title. Otherwise
                /// a LootDef source is replaced by a copy, or by overrideLootDef, gilded to the
                /// card's shininess, so that each effect description is written for that gild
                /// level. Descriptions of several effects are joined with blank lines.
                /// </summary>
                public void SetEffectDescription(LootDef overrideLootDef = null)
                {
                    string text = null;
                    if (lootDef.CardEffectSource == null)
                    {
                        text = lootDef.CardTitle;
                    }
                    else
                    {
                        UserData ud = CrusadersGame.User.UserData.Instance;
                        IEffectSource source = lootDef.CardEffectSource;
                        if (source is LootDef)
                        {
                            // The copy is stored back into CardEffectSource, so a later call
                            // copies from the gilded copy instead of the first source.
                            LootDef copy = overrideLootDef == null ? ((LootDef)source).Copy() : overrideLootDef;
                            copy.Gild = lootDef.CardShininess;
                            lootDef.CardEffectSource = copy;
                        }

                        text = String.Join("\n\n", lootDef.CardEffectDefs.Select(delegate(Pair<EffectDef, EffectKeyLevelingParam?> pair)
                        {
                            return pair.First.GetEffectDescription(null, lootDef.CardEffectSource, ud.HeroHandler.GetHeroByID(lootDef.CardHeroID));
                        }).ToArray());

                        if (lootDef.ChestCardType == CardType.Trinket &&
                            lootDef.CardEffectSource is LootDef)
                        {
                            LootDef trinket = (LootDef)lootDef.CardEffectSource;
                            // A trinket with Count 3 gets " (3 total)" added after its
                            // description; a count of 1 adds nothing.
                            if (trinket.Count > 1)
                            {
                                text += " (" + trinket.Count + " total)";
                            }
                        }
                    }

                    if (text == null)
                        text = String.Empty;
                    if (text != null)
                        description.SetTextWithHighlightFormating(text, ChestCardBG.GetRarityBorderColor(Rarity.Legendary), GetProperty("descriptionFont"), "center", 0.75f);
                }

                /// <summary>
                /// Shows the stored zero-based level plus one, with a prefix from the shininess.
                /// For example, level 4 on a gold card reads "Golden Level 5". Null clears the
                /// line.
                /// </summary>
                public void SetEnchantmentValue(double? level)
                {
                    if (level != null)
                    {
                        string postfix = String.Empty;

                        if (lootDef.CardShininess == Shininess.Shiny)
                        {
                            postfix = "Shiny ";
                        }
                        else if (lootDef.CardShininess == Shininess.Gold)
                        {
                            postfix = "Golden ";
                        }

                        enchantmentLevelText.SetText(postfix + "Level " + Utils.FormatBigNumber((double)level+1, false), GetProperty("levelFont"), "center", 1f);
                    }
                    else
                    {
                        enchantmentLevelText.SetText(String.Empty, GetProperty("levelFont"), "center", 1f);
                    }
                }
            #endregion
            #region Layout

                /// <summary>
                /// Positions the front's contents inside a width by height box, normally the card
                /// back's size. The texts are centred horizontally by their text area widths. The
                /// description, flavor and duration texts are stacked as one block, centred
                /// vertically in the area below maskLayerTop.
                /// </summary>
                public void Layout(int width, int height)
                {
                    // On console the icon and its mask are resized here to the 1.5 icon scale.
                    if (GameSettings.IsConsole)
                    {
                        icon.SetSize((int)(100 * cardIconScale), (int)(100 * cardIconScale), 10);
                        iconMask.ScaleX = cardIconScale;
                        iconMask.ScaleY = cardIconScale;
                    }

                    PositionBG();
                    cardBack.X = -width / 2;
                    cardBack.Y = -height / 2;

                    enchantmentLevelText.X = (width - enchantmentLevelText.TextAreaWidth) / 2;
                    enchantmentLevelText.Y = 15 * CardScale;

                    itemTitle.X = (width - itemTitle.TextAreaWidth) / 2;
                    itemTitle.Y = 30 * CardScale; 

                    icon.X = (width - icon.MaxWidth)/2;
                    icon.Y = 60 * cardScale; 

                    // calculate BG layout
                    int maskLayerTop    = (int)(181 * CardScale);
                    int maskLayerHeight = height - maskLayerTop;

                    int maskLayerBottom = (int)(height - maskLayerTop - 27 * CardScale);

                    float itemMargin = 3 * CardScale;
                    // Total height of the three text blocks plus the gaps between them, used to
                    // centre the stack.
                    float itemHeightTotal = 
                        description.TextHeight + 
                        flavorText.TextHeight + 
                        durationText.TextHeight + 
                        (itemMargin * (durationText.Equals(string.Empty) ? 1 : 2));

                    description.X = (width - description.TextAreaWidth) / 2;
                    description.Y = maskLayerTop + ((maskLayerHeight - itemHeightTotal) / 2);

                    flavorText.X = (width - flavorText.TextAreaWidth) / 2;
                    flavorText.Y = description.Y + description.TextHeight + itemMargin;

                    // The duration line is centred by its rendered width instead of a text area
                    // width.
                    durationText.X = (width - durationText.TextWidth) / 2;
                    durationText.Y = flavorText.Y + flavorText.TextHeight + itemMargin;

                    // The particle effects follow the front's scale and top-left corner so they
                    // stay lined up with the card.
                    effects.ScaleX = CardScale;
                    effects.ScaleY = CardScale;
                    effects.X = backgroundHolder.X; 
                    effects.Y = backgroundHolder.Y;
                }

                private void PositionBG()
                {
                    // Moves the front so the card's centre is at the origin, which keeps the
                    // flip's X scaling centred.
                    backgroundHolder.X = -CardWidth / 2;
                    backgroundHolder.Y = -CardHeight / 2;
                }

                /// <summary>
                /// Adds or removes the whole front. Turning it on inserts it at startIndex, or at
                /// NumChildren - 1 when -1 is passed. It also turns off mouse input on the card and
                /// marks the card flipped.
                /// </summary>
                private void ToggleMainCardElements(bool on, int startIndex = -1)
                {
                    if (startIndex == -1)
                        startIndex = NumChildren - 1;

                    if (on)
                    {
                        MouseChildren = false;
                        MouseEnabled = false;

                        flipped = true;

                        addChildAt(backgroundHolder, startIndex);

                        if ((lootDef.CardShininess > 0) && (!UserOptions.DisableFlashingEffects))
                            StartCardSheen();
                    }
                    else
                    {
                        removeChild(backgroundHolder);
                        StopCardSheen();
                    }
                }

                private void StartCardSheen()
                {
                    background.StartShine();
                }

                private void StopCardSheen()
                {
                    background.StopShine();
                }

            #endregion
            #region Utils

                /// <summary>
                /// Returns the localized rarity word and card type word joined by a space; for
                /// example, a Rare Trinket gives the text for "rarity_rare" and
                /// "loot_type_trinket". Chest and Gear types share the gear key, and a value that
                /// is not listed leaves its key empty.
                /// </summary>
                public string GetRarityDescripiton(ChestCardDef lootDef)
                {
                    string rarityString = string.Empty;
                    string typeString = string.Empty;
                    switch (lootDef.CardRarity)
                    {
                        case Rarity.Common:
                            rarityString = "rarity_common";
                            break;
                        case Rarity.Uncommon:
                            rarityString = "rarity_uncommon";                            
                            break;
                        case Rarity.Rare:
                            rarityString = "rarity_rare";
                            break;
                        case Rarity.Epic:
                            rarityString = "rarity_epic";                            
                            break;
                        case Rarity.Legendary:
                            rarityString = "rarity_legendary";                            
                            break;
                    }

                    switch (lootDef.ChestCardType)
                    {
                        case CardType.Gold:
                            typeString = "loot_type_gold";
                            break;
                        case CardType.Buff:
                            typeString = "loot_type_buff";
                            break;
                        case CardType.Trinket:
                            typeString = "loot_type_trinket";
                            break;
                        case CardType.Chest:
                            typeString = "loot_type_gear";
                            break;
                        case CardType.Gear:
                            typeString = "loot_type_gear";
                            break;
                        case CardType.Warp:
                            typeString = "loot_type_warp";
                            break;
                    }

                    return CrusadersGameDataSet.Instance.GetTextDefineByKey(rarityString) + " " + CrusadersGameDataSet.Instance.GetTextDefineByKey(typeString);
                }

            #endregion
            #region Fliping stuff

                /// <summary>
                /// Runs when the card has finished appearing. Particle effects are enabled only for
                /// cards that are neither Common nor Trash.
                /// </summary>
                protected override void ItemAppeared()
                {
                    effects.CanStart = (((lootDef.CardRarity != Rarity.Common) && (lootDef.CardRarity != Rarity.Trash)));

                    // If the cursor was already over the card while it appeared, the hover smoke
                    // and scale-up are applied now.
                    if (mouseOverBack)
                    {
                        effects.SetParticleLayerToCardsParent(parent.getChildIndex(this) - 1);
                        effects.BackgroundSmokeOn(ChestCardBG.GetRarityColor(lootDef.CardRarity));
                        ScaleUpCard();
                    }

                    // On Android and mobile there is no hover, so the rarity smoke is always
                    // turned on.
                    if (GameSettings.Platform == GameSettings.ANDROID_DEVICE
                        || GameSettings.Platform == GameSettings.MOBILE_DEVICE)
                    {
                        effects.SetParticleLayerToCardsParent(parent.getChildIndex(this) - 1);
                        effects.BackgroundSmokeOn(ChestCardBG.GetRarityColor(lootDef.CardRarity));
                    }
                }

                private void CardBackOver(Drawable d)
                {
                    mouseOverBack = true;
                    if (flipped || flipping) return;

                    // The particle layer goes just below the card in its parent, so the smoke
                    // shows behind it while it is face down.
                    effects.SetParticleLayerToCardsParent(parent.getChildIndex(this) - 1);
                    effects.BackgroundSmokeOn(ChestCardBG.GetRarityColor(lootDef.CardRarity));
                    ScaleUpCard();
                }

                private void CardBackExit(Drawable d)
                {
                    mouseOverBack = false;
                    if (flipped || flipping) return;

                    // On Android and mobile the smoke stays on after the pointer leaves, to match
                    // ItemAppeared.
                    if (GameSettings.Platform != GameSettings.ANDROID_DEVICE
                        && GameSettings.Platform != GameSettings.MOBILE_DEVICE)
                    {
                        effects.BackgroundSmokeOff();
                    }
                    
                    ScaleDownCard();
                }

                /// <summary>
                /// One step for the keyboard or gamepad: a face-down card flips and a face-up card
                /// is dismissed.
                /// </summary>
                public void PerformNextAction()
                {
                    if (flipped)
                        FlipCardClicked(null);
                    else
                        CardBackClicked(null);
                }

                /// <summary>
                /// Starts a flip: floating stops and the card straightens its rotation over 0.2s.
                /// FlipCard can still refuse if CanShow is not set.
                /// </summary>
                public void CardBackClicked(Drawable d)
                {
                    if (!flipped)
                    {
                        flipping = true;
                        EndFloat();
                        RotateTo(0, null, 0.2f);
                        FlipCard();
                    }
                }

                public void FlipCardClicked(Drawable d)
                {
                    if (flipped)
                        Dismiss();
                }

                public void ScaleUpCard()
                {
                    if (flipping) return;
                    // Hover enlarges the card to 1.05 over 0.15s; ScaleDownCard returns it to 1.
                    ScaleTo(ScaleX, 1.05f * 1f, .15f);
                }

                public void ScaleDownCard()
                {
                    if (flipping) return;
                    ScaleTo(ScaleX, 1 * 1f, .15f);
                }

                /// <summary>
                /// Second half of the flip, called when the width reaches zero. The back is swapped
                /// for the front at index 0, the prepared flash starts, and the width tweens from 0
                /// back to 1. When that ends it reports "flip".
                /// </summary>
                public void FlipToFrontMidpoint()
                {
                    flipTween.Stop();

                    removeChild(cardBack);

                    int childIndex = 0;
                    ToggleMainCardElements(true, childIndex);
                    PositionBG();

                    if (revealInitted)
                    {
                        addChild(reveal);
                        reveal.X = -FullWidth / 2;
                        reveal.Y = -FullHeight / 2;
                        reveal.Go();

                        revealInitted = false;
                    }

                    ScaleY = 1;

                    flipTween.Init(new SimpleTweenUpdate((float scaleX) =>
                    {
                        ScaleX = scaleX;
                    }), SimpleTween.EaseLinear, 0.0f, 1f, flipSpeed);                  

                    flipTween.OnFinish = () => { FlipTransitionComplete("flip"); };

                    // After the flip, particles are moved just above the card so they show in
                    // front of it.
                    effects.SetParticleLayerToCardsParent(parent.getChildIndex(this) + 1);
                }

                /// <summary>
                /// First half of the flip: the hover smoke ends, the flip particles start, and the
                /// width tweens from 1 to 0 over flipSpeed.
                /// </summary>
                public void FlipToFront()
                {
                    flipTween.Stop();
                    effects.BackgroundSmokeOff();
                    effects.FlippingEffectsOn();

                    ScaleX = 1;
                    ScaleY = 1;

                    flipTween.Init(new SimpleTweenUpdate((float scaleX) =>
                    {
                        ScaleX = scaleX;
                    }), SimpleTween.EaseLinear, 1, 0.0f, flipSpeed);

                    flipTween.OnFinish = FlipToFrontMidpoint;
                }

                /// <summary>
                /// Collects the two signals a flip needs, "flip" from the animation and "flash"
                /// from the reveal. Only when both have arrived does it finish the flip and, 0.5s
                /// later, start floating. They can arrive in either order.
                /// </summary>
                public void FlipTransitionComplete(string source)
                {
                    if (source == "flip")
                    {
                        flipFlip = true;
                        // Brings the flipped card to the top of its parent so it draws above the
                        // other cards.
                        Parent.setChildIndex(this, Parent.NumChildren - 1);
                        effects.SetParticleLayerToCardsParent(parent.getChildIndex(this) + 1);
                        effects.FlippingEffectsOff();

                        // The pull-in particle height grows with rarity, from 0 for Common to 200
                        // for Legendary.
                        int maxHeight = 0;
                        if (lootDef.CardRarity == Rarity.Legendary)
                            maxHeight = 200;
                        else if (lootDef.CardRarity == Rarity.Epic)
                            maxHeight = 150;
                        else if (lootDef.CardRarity == Rarity.Rare)
                            maxHeight = 100;
                        else if (lootDef.CardRarity == Rarity.Uncommon)
                            maxHeight = 50;
                        else if (lootDef.CardRarity == Rarity.Common)
                            maxHeight = 0;

                        effects.PullInParticlesOn(maxHeight);

                        if (OnFlip != null)
                            OnFlip(this);
                    }

                    if (source == "flash")
                        flipFlash = true;

                    if (flipFlip && flipFlash)
                    {
                        FlipDoneInternal();
                        delayBeforeFloatTimer.Stop();
                        delayBeforeFloatTimer.Start(.5f, StartFloat, false); // start floating
                    }
                }

                /// <summary>
                /// Ends the flipping state and runs the card's loot action. Equip and disenchant
                /// cards that have a hero show that hero, and a disenchant also stamps the card.
                /// Every other case marks the action as taken at once.
                /// </summary>
                private void FlipDoneInternal()
                {
                    flipping = false;
                    flipped = true;

                    switch (lootDef.CardLootAction)
                    {
                        case "equip":
                            //show hero
                            if (hero != null)
                            {
                                actionTaken = false;
                                ShowEquippedHero();
                            }
                            else
                            {
                                actionTaken = true;
                            }
                            break;
                        case "disenchant":
                            //show hero
                            if (hero != null)
                            {
                                actionTaken = false;
                                ShowEquippedHero();

                                // The upgrade stamp is used only when the new card was shinier
                                // than the owned item.
                                if (!silverUpgrade) ShowDuplicateStamp();
                                else ShowUpgradedStamp();
                            }
                            else
                            {
                                actionTaken = true;
                            }
                            break;
                        case "activate":
                            actionTaken = true;
                            break;
                        default:
                            actionTaken = true;
                            break;
                    }
                }

                #region Flash

                    /// <summary>
                    /// Handler for the flash that FlipCard sets up; it reports "flash" so the flip
                    /// can finish.
                    /// </summary>
                    private void RealFlashFinished()
                    {
                        removeChild(reveal);
                        FlipTransitionComplete("flash");
                    }

                    /// <summary>
                    /// Plays a stand-alone flash over the card; unlike the flip flash, its finish
                    /// does not report "flash".
                    /// </summary>
                    public void Flash(float time, Color color)
                    {
                        reveal.Init(time, FullWidth, FullHeight, color, 30);
                        reveal.OnFinish = FlashFinished;
                        addChild(reveal);
                        reveal.X = -FullWidth / 2;
                        reveal.Y = -FullHeight / 2;
                        reveal.Go();
                    }

                    private void FlashFinished()
                    {
                        removeChild(reveal);
                    }

                #endregion

                /// <summary>
                /// Begins a flip if CanShow allows it. For cards above Common rarity it prepares a
                /// rarity-coloured flash that lasts flipSpeed + 0.6 = 0.8s, which starts at the
                /// midpoint. Lower rarities report "flash" at once so that only the animation is
                /// waited on.
                /// </summary>
                public void FlipCard()
                {
                    if (!CanShow)
                        return;

                    // Clearing CanShow stops a second click from starting the flip again.
                    CanShow = false;

                    if (lootDef.CardRarity > Rarity.Common)
                    {
                        reveal.Init(flipSpeed + 0.6f, FullWidth, FullHeight, ChestCardBG.GetRarityColor(lootDef.CardRarity), 30);
                        reveal.OnFinish = RealFlashFinished;
                        revealInitted = true;
                    }
                    else
                    {
                        revealInitted = false;
                        FlipTransitionComplete("flash");
                    }

                    UnityGameEngine.Utilities.SoundPlayer.Instance.PlaySound(204);

                    FlipToFront();
                }

                /// <summary>
                /// Raises OnDismiss before taking the card off its parent.
                /// </summary>
                public void HideCard()
                {
                    if (OnDismiss != null)
                        OnDismiss(this);

                    RemoveFromParent();
                    StopCardSheen();
                }

                /// <summary>
                /// The hero is loaded asynchronously; EquippedHeroDoneLoading adds it to the front
                /// when it is ready.
                /// </summary>
                public void ShowEquippedHero()
                {
                    heroHolder.Init(lootDef.CardHeroID, EquippedHeroDoneLoading);
                }

                private void EquippedHeroDoneLoading()
                {
                    backgroundHolder.addChild(heroHolder);
                    // Places the hero near the right edge, about two thirds down; with CardWidth
                    // 200 and BackgroundWidth 60, X is 200 - (30 + 10) = 160.
                    heroHolder.X = CardWidth - (heroHolder.BackgroundWidth / 2f + 10);
                    heroHolder.Y = (CardHeight * 2 / 3f) - heroHolder.BackgroundWidth / 4f;
                }

                private void AddDuplicateStampChild()
                {
                    backgroundHolder.addChild(duplicateStamp);
                    // The duplicate stamp sits at the card's horizontal centre and the icon's
                    // vertical centre, tilted 10 degrees.
                    duplicateStamp.X = CardWidth / 2;
                    duplicateStamp.Y = icon.Y + icon.MaxHeight / 2;
                    duplicateStamp.Rotation = 10;
                }

                /// <summary>
                /// instant places the stamp at scale 0.85 straight away; otherwise it appears after
                /// 0.3s and bounces.
                /// </summary>
                public void ShowDuplicateStamp(bool instant = false)
                {
                    if (instant)
                    {
                        AddDuplicateStampChild();
                        duplicateStamp.ScaleX = duplicateStamp.ScaleY = 0.85f;
                    }
                    else
                    {
                        stampTimer.Start(.3f, BounceStamp, false);
                    }
                }

                /// <summary>
                /// First bounce: scale 0.85 to 1 in 0.05s, then BounceStampTop plays a sound and
                /// runs the same bounce again, ending at 1.
                /// </summary>
                public void BounceStamp()
                {
                    AddDuplicateStampChild();

                    stampTween.Init(new SimpleTweenUpdate((float scale) =>
                    {
                        duplicateStamp.ScaleX = duplicateStamp.ScaleY = scale;
                    }), SimpleTween.QuadEaseIn, .85f, 1f, .05f);
                    stampTween.OnFinish = BounceStampTop;
                }

                public void BounceStampTop()
                {
                    UnityGameEngine.Utilities.SoundPlayer.Instance.PlaySound(207);
                    stampTween.Init(new SimpleTweenUpdate((float scale) =>
                    {
                        duplicateStamp.ScaleX = duplicateStamp.ScaleY = scale;
                    }), SimpleTween.QuadEaseIn, .85f, 1f, .05f);
                    stampTween.OnFinish = null;
                }

                private void AddUpgradedStampChild()
                {
                    backgroundHolder.addChild(upgradedStamp);
                    // Uses cardToEnchant's position, so this stamp covers the small enchant card,
                    // which ShowEnchantingCard has already created.
                    upgradedStamp.X = cardToEnchant.X;
                    upgradedStamp.Y = cardToEnchant.Y;
                    upgradedStamp.Rotation = 10;
                }

                /// <summary>
                /// Like ShowDuplicateStamp but with the smaller scales 0.35 to 0.55.
                /// </summary>
                public void ShowUpgradedStamp(bool instant = false)
                {
                    if (instant)
                    {
                        AddUpgradedStampChild();
                        upgradedStamp.ScaleX = upgradedStamp.ScaleY = 0.55f;
                    }
                    else
                    {
                        stampTimer.Start(.3f, BounceUpgradedStamp, false);
                    }
                }

                public void BounceUpgradedStamp()
                {
                    AddUpgradedStampChild();

                    stampTween.Init(new SimpleTweenUpdate((float scale) =>
                    {
                        upgradedStamp.ScaleX = upgradedStamp.ScaleY = scale;
                    }), SimpleTween.QuadEaseIn, .35f, .55f, .05f);
                    stampTween.OnFinish = BounceUpgradedStampTop;
                }

                public void BounceUpgradedStampTop()
                {
                    UnityGameEngine.Utilities.SoundPlayer.Instance.PlaySound(207);
                    stampTween.Init(new SimpleTweenUpdate((float scale) =>
                    {
                        upgradedStamp.ScaleX = upgradedStamp.ScaleY = scale;
                    }), SimpleTween.QuadEaseIn, .35f, .55f, .05f);
                    stampTween.OnFinish = null;
                }

                /// <summary>
                /// Sets up the disenchant view: a tilted small card showing the item that the
                /// points go into, a pulsing glow behind it, and text giving the percentage
                /// increase, which replaces the description and flavor text. Returns false when no
                /// item to compare with can be found.
                /// </summary>
                private bool ShowEnchantingCard()
                {
                    // create a card to hold the 2nd card that shows the increased effect
                    if (cardToEnchant == null)
                        cardToEnchant = new ChestCard();

                    // setup secondary card
                    LootDef duplicatedItem = GetDuplicateLootDef();
                    ChestCardDef duplicatedDef;

                    // If there is no owned item in the slot, or the owned item is below this
                    // card's rarity, a matching card from the other chests is searched for
                    // instead.
                    if (duplicatedItem == null || duplicatedItem.RarityValue < lootDef.CardRarity)
                    {
                        Debug.LogWarning("Got 2 of the same card!");                        
                        duplicatedDef = GetDuplicateCardDef(duplicatedItem);
                        
                        if (duplicatedDef == null)
                            return false;
                    }
                    else
                    {
                        duplicatedDef = duplicatedItem.GetChestCardDef(null);
                    }


                    silverUpgrade = false;
                    if (lootDef.CardShininess > duplicatedDef.CardShininess)
                    {
                        duplicatedDef.CardShininess = lootDef.CardShininess;
                        silverUpgrade = true;
                    }

                    // The enchantment level comes from the owned item, or 0 (shown as Level 1)
                    // when there is none.
                    cardToEnchant.Init(duplicatedDef, true, duplicatedItem == null ? 0 : duplicatedItem.Enchant);
                    cardToEnchant.RemoveFromParent();
                    enchantCardGlow.RemoveFromParent();
                    // Both are inserted at the description's index so they draw under the
                    // description and the texts added after it.
                    backgroundHolder.addChildAt(enchantCardGlow, backgroundHolder.getChildIndex(description));
                    backgroundHolder.addChildAt(cardToEnchant, backgroundHolder.getChildIndex(description));

                    effectIncreasedText.TextAreaWidth = 90 * CardScale;

                    // Each disenchant point adds 0.4%; for example, 25 points gives 25 * 0.004 *
                    // 100 = 10, shown as "Effect increased by 10%".
                    double enhancementValue = (lootDef.CardDisenchantPoints.GetValueOrDefault(0) * 0.004) * 100;
                    string enhancementDescription = "Effect increased by " + enhancementValue.ToString("0.###") + '%';
                    effectIncreasedText.SetText(enhancementDescription, "Tiamat14", "center", 1f);

                    // position these cards
                    cardToEnchant.ScaleY = cardToEnchant.ScaleX = 0.4f;
                    enchantCardGlow.ScaleX = enchantCardGlow.ScaleY = 1;
                    // The glow is sized to the small card plus 0.2 of its own size; for a card 80
                    // wide and a glow 100 wide, the X scale is 0.8 + 0.2 = 1.0.
                    enchantCardGlow.ScaleX = cardToEnchant.Width / enchantCardGlow.Width + 0.2f;
                    enchantCardGlow.ScaleY = cardToEnchant.Height / enchantCardGlow.Height + 0.2f;

                    cardToEnchant.Rotation  = 15;
                    // Fixed coordinates inside the front, placed over the description area that is
                    // hidden below.
                    cardToEnchant.X         = 44; 
                    cardToEnchant.Y         = 221; 

                    enchantCardGlow.Rotation  = cardToEnchant.Rotation;
                    enchantCardGlow.X = cardToEnchant.X; 
                    enchantCardGlow.Y = cardToEnchant.Y;

                    effectIncreasedText.X = cardToEnchant.X + cardToEnchant.Width / 2 - 10;
                    effectIncreasedText.Y = cardToEnchant.Y - effectIncreasedText.TextHeight / 2 + 5;
                    
                    enchantCardGlow.Tint    = ChestCardBG.BorderColors[(int)duplicatedDef.CardRarity];
                    effectIncreasedText.Alpha = 1;
                    description.Alpha       = 0;
                    flavorText.Alpha        = 0;
                    enchantCardGlow.Alpha   = 1;

                    StartEnchantGlow();

                    return true;
                }

                /// <summary>
                /// Looks up the item the player's hero holds in this card's slot. Returns null with
                /// a warning when the hero or the slot item is missing.
                /// </summary>
                private LootDef GetDuplicateLootDef()
                {
                    Hero duplicatedItemHero = CrusadersGame.User.UserData.Instance.HeroHandler.GetHeroByID(lootDef.CardHeroID);

                    if (duplicatedItemHero == null)
                    {
                        Debug.LogWarning("Cannot find the hero for a peice of loot!");
                        return null;
                    }
                    
                    LootDef duplicatedItemDef = duplicatedItemHero.GetLootBySlotID(lootDef.CardSlotID);    
                    
                    if (duplicatedItemDef == null)
                    {
                        Debug.LogWarning("Cannot find the loot def for a peice of loot!");
                    }

                    return duplicatedItemDef;
                }

                /// <summary>
                /// Chooses a card to compare with from otherChests. Among entries with the same
                /// slot and hero it takes the one with the highest rarity, and on ties it keeps the
                /// first. With no match it falls back to the given def's card, or null when def is
                /// null.
                /// </summary>
                private ChestCardDef GetDuplicateCardDef(LootDef def)
                {
                    if (otherChests == null)
                        return null;

                    UserLootHandler.ChestLootDetails replacement = null;
                    foreach (UserLootHandler.ChestLootDetails cd in otherChests)
                    {
                        if (cd.CardSlotID == lootDef.CardSlotID && cd.CardHeroID == lootDef.CardHeroID)
                        {
                            if (replacement == null || replacement.CardRarity < cd.CardRarity)
                            {
                                replacement = cd;
                            }
                        }
                    }
                    if (replacement != null)
                    {
                        return replacement;
                    }

                    if (def == null)
                        return (null); // nothing in place
                    else
                        return (def.GetChestCardDef(null)); // nothing to replace it
                }

                /// <summary>
                /// Pulses the glow's alpha from 1 to 0.25 and back, 1.5s each way. The second
                /// tween's finish calls this method again, so the 3s loop runs until Init stops the
                /// tween.
                /// </summary>
                private void StartEnchantGlow()
                {
                    enchantCardGlowTween.Stop();

                    enchantCardGlowTween.Init(new SimpleTweenUpdate((float a) =>
                    {
                        enchantCardGlow.Alpha = a;
                    }), SimpleTween.EaseLinear, 1f, .25f, 1.5f);

                    enchantCardGlowTween.OnFinish = () =>
                    {
                        enchantCardGlowTween.Init(new SimpleTweenUpdate((float a) =>
                        {
                            enchantCardGlow.Alpha = a;
                        }), SimpleTween.EaseLinear, .25f, 1, 1.5f);

                        enchantCardGlowTween.OnFinish = StartEnchantGlow;
                    };
                }

                /// <summary>
                /// Puts the plain front back: the small card and glow are removed and the
                /// description and flavor text are shown again.
                /// </summary>
                private void HideEnchantingCard()
                {
                    effectIncreasedText.Alpha = 0;
                    backgroundHolder.removeChild(enchantCardGlow);
                    backgroundHolder.removeChild(cardToEnchant);
                    description.Alpha = 1;
                    flavorText.Alpha = 1;
                }

                #region Dismissing

                    /// <summary>
                    /// Fades the card out in two stages on the one timer. After 0.7s the front is
                    /// removed and the fade effect ends; 0.3s later HideCard raises OnDismiss and
                    /// removes the card.
                    /// </summary>
                    public override void Dismiss()
                    {
                        effects.FadeOutEffectsOn(new Color(15f / 255f, 196f / 255f, 238f / 255f));
                        disappearTimer.Stop();
                        disappearTimer.Start(.7f, () =>
                        {
                            removeChild(backgroundHolder);
                            effects.FadeOutEffectsOff();
                            disappearTimer.Start(.3f, () =>
                            {
                                HideCard();
                            }, false);
                        }, false);
                    }

                #endregion

            #endregion

            #region Gamepad

                /// <summary>
                /// Outline that marks the card as selected on a gamepad.
                /// </summary>
                private OutlineEffect effect = new OutlineEffect();

                public virtual bool OnGamepadSelectionChanged(bool wasSelected)
                {
                    if (wasSelected)
                    {
                        effect.Color.Value = Color.white;
                        effect.Passes.Value = 4;
                        effect.AlphaCutoff.Value = 0.5f;
                        AddLiveEffect(effect);
                    }
                    else
                    {
                        RemoveLiveEffect(effect);
                    }
                    return true;
                }

                /// <summary>
                /// A on release flips a face-down card and removes it from gamepad navigation;
                /// every other input is left to other handlers by returning false.
                /// </summary>
                public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
                {
                    if (button == GamepadButton.A &&
                        mode == GamepadButtonMode.Up &&
                        !flipped)
                    {
                        GamepadManager.Instance.RemoveElement(this);

                        CardBackClicked(null);
                        return true;
                    }
                    return false;
                }

                public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
                {
                    return false;
                }     
            #endregion
        #endregion


        #region Internal Properties

            /// <summary>
            /// Font names keyed by text role. The table is static, so all cards share it and the
            /// card that last rebuilt it sets the font set.
            /// </summary>
            private static Dictionary<string, string> properties = new Dictionary<string, string>();

            /// <summary>
            /// Rebuilds the table if it is empty; a key that is not in it gives an empty string.
            /// </summary>
            private string GetProperty(string key)
            {
                if (properties.Count == 0)
                {
                    GenerateProperties();
                }

                return (properties.ContainsKey(key) ? properties[key] : string.Empty);
            }

            /// <summary>
            /// Chooses the larger Tiamat fonts when CardScale is exactly 1.5, as on console, and
            /// the smaller set otherwise.
            /// </summary>
            protected void GenerateProperties()
            {
                properties.Clear();

                if (CardScale == 1.5f)
                {
                    properties.Add("levelFont", "Tiamat18");
                    properties.Add("titleFont", "Tiamat22");
                    properties.Add("titleFontSmall", "Tiamat22");
                    properties.Add("durationFont", "Tiamat15");
                    properties.Add("descriptionFont", "Tiamat16");
                    properties.Add("flavorFont", "Tiamat15");
                }
                else
                {
                    properties.Add("levelFont", "Tiamat12");
                    properties.Add("titleFont", "Tiamat16");
                    properties.Add("titleFontSmall", "Tiamat14");
                    properties.Add("durationFont", "Verdana9");
                    properties.Add("descriptionFont", "Verdana10");
                    properties.Add("flavorFont", "Verdana9");
                }
            }

        #endregion

        #region Overrides

            /// <summary>
            /// Size reported to the base layout is the scaled background size, not the card back
            /// size.
            /// </summary>
            public override int GetWidth()
            {
                return (FullWidth);
            }

            public override int GetHeight()
            {
                return (FullHeight);
            }

        #endregion

    }
}
