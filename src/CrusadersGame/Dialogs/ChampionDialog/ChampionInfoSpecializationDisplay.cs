/*
 * Shows the hero's chosen specializations in a framed box, one at a time. Init rebuilds one item
 * per chosen specialization upgrade; with two or more, only the current item is opaque and a timer
 * cycles them: after 8 seconds the current item fades out over half a second, then the next fades
 * in and the timer restarts. Clicking the background skips ahead while the timer is running.
 * StopTimers halts the cycle and Init calls it so an earlier cycle cannot touch the new items.
 */
using CrusadersGame.GameScreen;
using System;
using System.Linq;
using UnityGameEngine.Display;
using UnityEngine;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using System.Collections.Generic;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoSpecializationDisplay : Drawable
    {
        /// <summary>
        /// Indexes into bgFlairs, one per corner.
        /// </summary>
        private const int TopL = 0;
        private const int LowL = 1;
        private const int TopR = 2;
        private const int LowR = 3;

        public const int BaseWidth = 190;
        public const int BaseHeight = 190;

        private Drawable background = new Drawable("FancyInnerContainerBox");
        private Drawable[] bgFlairs = new Drawable[4];

        private List<ChampionInfoSpecializationItem> specializationItems = new List<ChampionInfoSpecializationItem>();
        private List<UpgradeDef> heroSpecializations = new List<UpgradeDef>();
        private int currentSpecialization;

        float specializationShowTime = 8.0f;
        SimpleTimer changeSpecializationTimer = new SimpleTimer();
        SimpleTween specializationFadeOutTween = new SimpleTween();
        SimpleTween specializationFadeInTween = new SimpleTween();

        public ChampionInfoSpecializationDisplay()
        {
            bgFlairs[0] = new Drawable("SimpleBorderFlair_1");
            bgFlairs[1] = new Drawable("SimpleBorderFlair_1");
            bgFlairs[2] = new Drawable("SimpleBorderFlair_1");
            bgFlairs[3] = new Drawable("SimpleBorderFlair_1");
            // One corner sprite serves all four: negative ScaleX mirrors the right-hand pair and
            // negative ScaleY the lower pair, so each flair extends into the box from its corner.
            bgFlairs[2].ScaleX = -1f;
            bgFlairs[3].ScaleX = -1f;
            bgFlairs[1].ScaleY = -1f;
            bgFlairs[3].ScaleY = -1f;

            addChild(background);
            foreach (var bgf in bgFlairs) addChild(bgf);

            background.NineRect = Drawable.DefaultNineRect;

            background.Events.MouseClick += MouseClickEvent;
        }

        public void Init(Hero hero)
        {
            // Old items are detached and dropped before rebuilding for this hero.
            foreach (ChampionInfoSpecializationItem item in specializationItems)
            {
                removeChild(item);
            }
            specializationItems.Clear();
            currentSpecialization = 0;

            // Stop any running cycle before the list changes, since its callbacks index
            // specializationItems by currentSpecialization.
            StopTimers();

            List<UpgradeDef> upgrades = hero.GetChosenSpecializationUpgrades();
            foreach (UpgradeDef upgrade in upgrades)
            {
                ChampionInfoSpecializationItem specItem = new ChampionInfoSpecializationItem();
                specItem.Init(upgrade);
                specializationItems.Add(specItem);
                addChild(specItem);
            }
            // With one item nothing cycles and its Alpha is not touched; with none, only the frame
            // shows.
            if (specializationItems.Count() > 1)
            {
                for (int i = 0; i < specializationItems.Count(); i++)
                {
                    specializationItems[i].Alpha = (i == currentSpecialization) ? 1f : 0f;
                }
                changeSpecializationTimer.Start(specializationShowTime, ChangeSpecialization, false);
            }
        }

        public void Layout(int width, int height)
        {
            background.Width = width;
            background.Height = height;

            bgFlairs[TopL].X = bgFlairs[LowL].X = 0;
            // Mirrored flairs are anchored on the far edges: TopR at (width, 0), LowL at (0,
            // height), LowR at (width, height).
            bgFlairs[TopR].X = bgFlairs[LowR].X = width;
            bgFlairs[TopL].Y = bgFlairs[TopR].Y = 0;
            bgFlairs[LowL].Y = bgFlairs[LowR].Y = height;

            foreach (ChampionInfoSpecializationItem item in specializationItems)
            {
                // Items always use the fixed 190 by 190 size.
                item.Layout(BaseWidth, BaseHeight);
            }
        }

        private void ChangeSpecialization()
        {
            // Fades the current item from 1 to 0 over 0.5 seconds; the next item's fade-in starts
            // only when this finishes.
            specializationFadeOutTween.Init((float alpha) => { specializationItems[currentSpecialization].Alpha = alpha; }, SimpleTween.EaseLinear, 1, 0, .5f, false);
            specializationFadeOutTween.OnFinish = FadeInNextSpecialization;
        }

        private void FadeInNextSpecialization()
        {
            // Wraps around: with three items the index goes 0, 1, 2, 0.
            currentSpecialization = (currentSpecialization + 1) % specializationItems.Count();
            specializationFadeInTween.Init((float alpha) => { specializationItems[currentSpecialization].Alpha = alpha; }, SimpleTween.EaseLinear, 0, 1, .5f, false);
            // The timer restarts as the fade-in begins, so each item stays about 8 seconds after
            // it starts appearing.
            changeSpecializationTimer.Start(specializationShowTime, ChangeSpecialization, false);
        }

        private void MouseClickEvent(Drawable e)
        {
            // The timer is stopped from the end of its wait until the next fade-in starts, so
            // clicks during a fade-out are ignored.
            if (changeSpecializationTimer.Active)
            {
                changeSpecializationTimer.Stop();
                ChangeSpecialization();
            }
        }

        internal void StopTimers()
        {
            changeSpecializationTimer.Stop();
            specializationFadeOutTween.Stop();
            specializationFadeInTween.Stop();
        }
    }

    class ChampionInfoSpecializationItem : Drawable
    {
        public const int BaseWidth = 190;
        public const int BaseHeight = 190;

        private Drawable title = new Drawable();
        private Drawable description = new Drawable();

        private SpecializationIcon icon = new SpecializationIcon();

        private Drawable effectText = new Drawable();

        int paddingX = 5;

        public ChampionInfoSpecializationItem()
        {
            title.Tint = Color.red;
            effectText.Tint = Color.yellow;
        }

        /// <summary>
        /// Initializes the Specialization description panel
        /// </summary>
        /// <param name="details">contains the information for the description panel</param>
        public void Init(UpgradeDef details)
        {
            // Every text child is detached first and re-attached only for a non-null upgrade, so
            // null leaves an empty item.
            removeChild(title);
            removeChild(description);
            removeChild(icon);
            removeChild(effectText);
            if (details != null)
            {
                addChild(title);
                addChild(description);
                addChild(effectText);
                title.SetText(details.SpecializationName, "Tiamat20", "center", .9f);
                description.SetText(details.SpecializationDescription, "Tiamat14", "center", .9f);
                effectText.SetText(details.EffectDef.GetEffectDescription(null, details, null, null), "Tiamat10", "center", .9f);
            }
        }

        public void Layout(int width, int height)
        {
            // Each text is re-applied after its area width changes so it wraps to the item width
            // minus 5 on each side; Init passed .9f as the last argument, Layout passes 1f.
            title.TextAreaWidth = width - 2 * paddingX;
            title.SetText(title.GetText(), title.GetFont(), title.GetAlignment(), 1f);
            description.TextAreaWidth = width - 2 * paddingX;
            description.SetText(description.GetText(), description.GetFont(), description.GetAlignment(), 1f);
            effectText.TextAreaWidth = width - 2 * paddingX;
            effectText.SetText(effectText.GetText(), effectText.GetFont(), effectText.GetAlignment(), 1f);

            title.X = paddingX;
            description.X = paddingX;
            // Centres the icon horizontally by its box width.
            icon.X = (width - icon.BoxWidth) / 2;
            effectText.X = paddingX;

            // Splits the leftover height into four equal gaps, one above each text and one below
            // the last: height 190 with texts 30, 60 and 40 high leaves 60, giving gaps of 15 and
            // Y values 15, 60 and 135.
            int paddingY = (int)((height - title.TextHeight - description.TextHeight - effectText.TextHeight) / 4);
            title.Y = paddingY;
            description.Y = title.Y + title.TextHeight + paddingY;
            effectText.Y = description.Y + description.TextHeight + paddingY;
        }

        internal class SpecializationIcon : Drawable
        {
            Drawable background = new Drawable("ContainerBox2");
            Drawable glow = new Drawable("RadialGlow");

            UniformScaledGraphic icon = new UniformScaledGraphic(64, 64, 1f);

            public SpecializationIcon()
            {
                background.NineRect = Drawable.DefaultNineRect;
                glow.Tint = Color.yellow;
                // The glow is enlarged and added first so it sits behind the box.
                glow.ScaleX = glow.ScaleY = 2.2f;
                addChild(glow);
                addChild(background);
                addChild(icon);
            }

            public float BoxHeight => background.Height;
            public float BoxWidth => background.Width;

            public void Init(int graphicID)
            {
                icon.SetGraphicByID(graphicID);
                // The box is the graphic's maximum size plus 8 wide and 9 tall, with the graphic
                // inset by 4: a 64 by 64 maximum gives a 72 by 73 box and a glow centred at (36,
                // 36.5).
                background.Width = icon.MaxWidth + 8;
                background.Height = icon.MaxHeight + 9;
                icon.X = 4;
                icon.Y = 4;
                glow.X = background.Width / 2f;
                glow.Y = background.Height / 2f;
            }
        }
    }
}
