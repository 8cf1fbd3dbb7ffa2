/*
 * Specialization variant of the hero strip, with one icon per specialization upgrade the hero has
 * chosen. InitInternal returns the previous icons to a static pool and builds fresh ones.
 * LayoutInternal shrinks the icons and the gaps between them to fit the width and reports the row
 * size for centering. Each icon shows, on hover, a single shared tooltip that is placed in the
 * parent dialog.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.HeroSelector
{
    public class HeroItemSpecDisplay : HeroItemAdditionalDisplay
    {
        public static readonly int ContentHeight = 35;

        List<SpecializationIcon> icons = new List<SpecializationIcon>();
        /// <summary>
        /// Static, so the icon objects are shared across every HeroItemSpecDisplay instance.
        /// </summary>
        static ObjectPool<SpecializationIcon> iconPool = new ObjectPool<SpecializationIcon>();

        public HeroItemSpecDisplay()
        {

        }

        public override int GetContentHeight()
        {
            return ContentHeight;
        }

        protected override void InitInternal()
        {
            // Detaches and returns the old icons before building new ones, so repeated Init calls
            // do not stack icons.
            foreach(var icon in icons)
            {
                icon.RemoveFromParent();
                iconPool.ReturnObject(icon);
            }
            icons.Clear();

            var upgrades = hero.GetChosenSpecializationUpgrades();
            foreach (var upgrade in upgrades)
            {
                var icon = iconPool.GetNextObject();
                icon.Init(parentDialog, upgrade);
                icons.Add(icon);
                content.addChild(icon);
            }
        }

        protected override void LayoutInternal(int width)
        {
            // The icon size is capped at 35 - 6 = 29 and otherwise splits width - 8 evenly. For
            // width 200 and 3 icons this is min(29, floor(192/3) = 64) = 29, the spacing is
            // min(15, (192-87)/2 = 52) = 15, and the content width is 87 + 30 = 117.
            var iconSize = Math.Min(ContentHeight - 6, (int)Math.Floor((width - 8) / (double)Math.Max(1, icons.Count)));
            // Math.Max guards against dividing by zero with one icon; the spacing is then unused
            // because the content width multiplies it by zero.
            var iconSpacing = Math.Min(15, (width - 8 - icons.Count * iconSize) / Math.Max(1, icons.Count - 1));
            var contentWidth = iconSize * icons.Count + iconSpacing * Math.Max(0, icons.Count - 1);
            
            for(int i = 0; i < icons.Count; ++i)
            {
                // Icons sit left to right, one size plus one gap apart, inside the content
                // container that the base class centers.
                icons[i].X = (iconSize + iconSpacing) * i;
                icons[i].Y = 0;
                icons[i].Layout(iconSize, iconSize);
            }

            SetContentSize(contentWidth, iconSize);
        }

        private class SpecializationIcon : Drawable
        {
            UniformScaledGraphic icon = new UniformScaledGraphic();

            UpgradeDef upgrade;
            HeroSelectorDialog parentDialog;
            /// <summary>
            /// A single tooltip shared by all icons. currentTooltipOwner records which icon last
            /// showed it, so a MouseExit from a different icon does not remove a tooltip that a
            /// newer hover put up.
            /// </summary>
            static Drawable tooltip;
            static Drawable tooltipBG;
            static CrusadersGame.Dialogs.Specialization.SpecializationOption tooltipDisplay;
            static SpecializationIcon currentTooltipOwner = null;

            public SpecializationIcon()
            {
                addChild(icon);

                icon.Events.MouseEnter += MouseOver;
                icon.Events.MouseExit += MouseOut;
            }

            /// <summary>
            /// Builds the shared tooltip once. The display is inset by 5 on each side, which
            /// matches the +10 background sizing in MouseOver.
            /// </summary>
            static SpecializationIcon()
            {
                tooltip = new Drawable();
                tooltipBG = new Drawable("BGThin");
                tooltipDisplay = new CrusadersGame.Dialogs.Specialization.SpecializationOption();
                currentTooltipOwner = null;

                tooltip.addChild(tooltipBG);
                tooltip.addChild(tooltipDisplay);
                tooltipDisplay.X = 5;
                tooltipDisplay.Y = 5;
                tooltipBG.NineRect = DefaultNineRect;
            }

            private void MouseOver(Drawable d)
            {
                currentTooltipOwner = this;

                // Fills the tooltip for this icon's upgrade, then sizes the background to the
                // content plus the 5-pixel insets.
                tooltipDisplay.Init(upgrade, null, false);
                tooltipBG.Width = tooltipDisplay.Width + 10;
                tooltipBG.Height = tooltipDisplay.Height + 10;

                // Centers the tooltip over the icon, 10 pixels above it. The point is converted
                // through global coordinates because the tooltip is added to the dialog, not to
                // the icon.
                var globalTooltipPos = LocalToGlobal(new VectorD(-tooltip.Width * 0.5f + icon.MaxWidth * 0.5f, -tooltip.Height - 10));
                var localTooltipPos = parentDialog.GlobalToLocal(globalTooltipPos);

                parentDialog.addChild(tooltip);
                tooltip.X = (float)localTooltipPos.x;
                tooltip.Y = (float)localTooltipPos.y;
            }

            private void MouseOut(Drawable d)
            {
                if (currentTooltipOwner == this)
                {
                    tooltip.RemoveFromParent();
                    currentTooltipOwner = null;
                }
            }

            public void Init(HeroSelectorDialog parentDialog, UpgradeDef upgrade)
            {
                this.parentDialog = parentDialog;
                this.upgrade = upgrade;

                // Only the graphic is set here; the size comes later from Layout.
                icon.SetGraphicByID(upgrade.SpecializationGraphic);
            }

            public void Layout(int width, int height)
            {
                icon.SetSize(width, height);
            }
        }
    }
}
