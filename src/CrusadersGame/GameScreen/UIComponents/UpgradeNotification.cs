/*
 * Builds the upgrade-unlocked panel: a nine-sliced background, a masked and enlarged hero portrait
 * on the left, a dimming box behind three lines of text, and four mirrored corner flairs. Init
 * loads the hero art and fills in the level and effect text. Layout then works out the panel size
 * from the text heights and places every part, and GetWidth and GetHeight return the size from the
 * last Layout. A mouse down on the background, portrait, mask or dimming box runs the click
 * callback given to Init.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using UnityGameEngine;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class UpgradeNotification : Drawable
    {
        private Drawable background = new Drawable("UpgradeNotification");
        private Drawable heroGraphic = new Drawable();
        private Drawable mask = new Drawable();
        private Drawable upgradeUnlockedText = new Drawable();
        private Drawable levelText = new Drawable();
        private Drawable descriptionText = new Drawable();
        private Action OnClick;
        private Drawable topLeftGarnish = new Drawable("BorderFlair_4");
        private Drawable topRightGarnish = new Drawable("BorderFlair_4");
        private Drawable bottomLeftGarnish = new Drawable("BorderFlair_5");
        private Drawable bottomRightGarnish = new Drawable("BorderFlair_5");
        private Drawable blackBoxForDimmingCharacter = new Drawable();
        private String titleFont = "Tiamat20";
        private String levelFont = "Tiamat12";
        private String descFont = "Tiamat12";
        private int dialogWidth;
        private int dialogHeight;
        private int minHeight = 115;
        public UpgradeNotification()
        {
            Width = 530;
            Height = 100;
            background.NineRect = new Rect(0.6172249f, 0.25225225f, 0.6196172f, 0.27027026f);

            // The portrait shows only where the mask covers it; Layout sets the mask to a box.
            heroGraphic.SetMaskedBy(mask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);
            mask.SetMask(20);
            mask.SetGameObjectName("Character Mask");
            blackBoxForDimmingCharacter.SetTint(25, 25, 25);
            blackBoxForDimmingCharacter.Alpha = .5f;
            blackBoxForDimmingCharacter.Events.MouseDown += new DrawableEventDispatcher.EventHandler(Clicked);
            background.Events.MouseDown += new DrawableEventDispatcher.EventHandler(Clicked);
            mask.Events.MouseDown += new DrawableEventDispatcher.EventHandler(Clicked);
            heroGraphic.Events.MouseDown += new DrawableEventDispatcher.EventHandler(Clicked);
            heroGraphic.OnGraphicLoaded += HeroGraphic_OnGraphicLoaded;

            upgradeUnlockedText.TextAreaWidth = 295;
            levelText.TextAreaWidth = 295;
            descriptionText.TextAreaWidth = 295;



            upgradeUnlockedText.SetText("UPGRADE UNLOCKED", titleFont, Drawable.AlignCenter, 1);
            upgradeUnlockedText.Tint = new Color(211.0f / 255.0f, 5.0f / 255.0f, 5.0f / 255.0f);
            descriptionText.Tint = new Color(1, 206.0f / 255.0f, 0.0f / 255.0f);

            // Flipping the right-hand flairs horizontally mirrors the left ones, which is why
            // Layout places them at X = width rather than at width minus their own width.
            topRightGarnish.ScaleX *= -1;
            bottomRightGarnish.ScaleX *= -1;

            addChild(background);
            addChild(mask);
            addChild(topLeftGarnish);
            addChild(heroGraphic);
            addChild(bottomLeftGarnish);
            addChild(blackBoxForDimmingCharacter);
            addChild(upgradeUnlockedText);
            addChild(levelText);
            addChild(descriptionText);
            
            addChild(topRightGarnish);
            addChild(bottomRightGarnish);
        }

        private void HeroGraphic_OnGraphicLoaded(Drawable obj)
        {
            heroGraphic.ScaleX = 1.25f;
            heroGraphic.ScaleY = 1.25f;
            // This repeats Layout's portrait placement once the image has loaded, using the height
            // from the last Layout, so the loaded image's real Height is used.
            heroGraphic.Y = dialogHeight + heroGraphic.Height / 4;
            heroGraphic.X = 80;
        }

        public void Init(UpgradeDef upgrade, Action OnClick = null)
        {
            // The hero is looked up by the upgrade's HeroID. The cached panel size is not updated
            // here; it changes only when Layout runs again.
            HeroDef hero = CrusadersGameDataSet.Instance.GetHeroDefByID(upgrade.HeroID);

            heroGraphic.LoadFromGraphicID(hero.GraphicLarge, -1, -1);
            levelText.SetText("LEVEL " + upgrade.RequiredLevel + " UPGRADE", levelFont, Drawable.AlignCenter, 1);
            descriptionText.SetText(upgrade.EffectDef.GetEffectDescription(null, upgrade), descFont, Drawable.AlignCenter, 1);

            this.OnClick = OnClick;
        }

        public void Clicked(Drawable d)
        {
            if (OnClick != null)
            {
                OnClick();
            }
        }

        public int GetHeight()
        {
            return dialogHeight;
        }

        public int GetWidth()
        {
            return dialogWidth;
        }

        public void Layout(int width, int height)
        {
            int fancyIconTextHorizontalSpacing = 20;
            // Both arguments are overwritten. Width depends only on the text area: 153 + 20 + 295
            // + 20 + 10 = 498.
            width = 153 + fancyIconTextHorizontalSpacing + (int)upgradeUnlockedText.TextAreaWidth + fancyIconTextHorizontalSpacing + 10;
            // Height is the three text heights plus fixed padding of 15 + 2 + 15 + 15 + 12 = 59.
            // For example, text heights of 20, 12 and 12 give 103, which is raised to minHeight
            // 115.
            height = (int)(15 + upgradeUnlockedText.TextHeight + 2 + levelText.TextHeight + 15 + descriptionText.TextHeight + 15 + 12);
            if (height < minHeight)
            {
                height = minHeight;
            }
            dialogWidth = width;
            dialogHeight = height;

            background.Width = width;
            background.Height = height;

            mask.GetSprite().SetAsBox(300, 400, Color.white, Color.white);
            mask.X = -50;
            // The mask is placed from its own height, so its bottom edge sits 10 above the panel's
            // bottom.
            mask.Y = height - mask.Height - 10;

            heroGraphic.ScaleX = 1.25f;
            heroGraphic.ScaleY = 1.25f;
            // The portrait is placed from the panel's bottom plus a quarter of its own height; the
            // load handler repeats this once the image arrives.
            heroGraphic.Y = height + heroGraphic.Height / 4;
            heroGraphic.X = 80;

            // The text column starts at X 173, past the 153-wide portrait area plus spacing. Below
            // it, the level line follows after a 2 gap and the description after a 15 gap.
            upgradeUnlockedText.X = 153 + fancyIconTextHorizontalSpacing;
            upgradeUnlockedText.Y = 15;

            levelText.X = upgradeUnlockedText.X;
            levelText.Y = upgradeUnlockedText.Y + upgradeUnlockedText.TextHeight + 2;

            descriptionText.X = upgradeUnlockedText.X;
            descriptionText.Y = levelText.Y + levelText.TextHeight + 15;

            blackBoxForDimmingCharacter.X = 153;
            blackBoxForDimmingCharacter.Y = 23;
            // The dimming box spans X 153 to 488 (295 + 40 wide) and runs from 23 down to 12 above
            // the bottom, so it is height - 35 tall.
            blackBoxForDimmingCharacter.GetSprite().SetAsBox((int)upgradeUnlockedText.TextAreaWidth + fancyIconTextHorizontalSpacing * 2, height - 23 - 12, Color.white, Color.white);

            topLeftGarnish.X = 0;
            topLeftGarnish.Y = 0;
            bottomLeftGarnish.X = topLeftGarnish.X;
            // The bottom flairs sit on the panel's bottom edge, and the right-hand pair share X =
            // width with their left-hand counterparts' Y values.
            bottomLeftGarnish.Y = height - bottomLeftGarnish.Height;
            topRightGarnish.X = width;
            topRightGarnish.Y = topLeftGarnish.Y;
            bottomRightGarnish.X = topRightGarnish.X;
            bottomRightGarnish.Y = bottomLeftGarnish.Y;
        }
    }
}
