/*
 * Builds a popup that lists the outgoing buffs a hero currently applies to the formation. Init
 * sets the hero name and title text, then rebuilds one EffectItem per active formation ability, or
 * one placeholder item when there are none. Layout must run after Init: it re-fonts the texts,
 * stacks the items and sizes the two-part background around them. FadeIn and FadeOut share one
 * tween that drives Alpha, and FadeOut runs a callback when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Effects;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using Random = UnityEngine.Random;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class HeroOutgoingEffectsPopup : Drawable
    {
        private Hero hero;
        private UIController parentUIController;

        /// <summary>
        /// The top background sits behind the name and title, and the bottom one sits behind the
        /// item list; Layout sets both heights.
        /// </summary>
        Drawable backgroundTop = new Drawable("ThickBorderBlueTop");
        Drawable backgroundBottom = new Drawable("ThickBorderBlue_Bottom");
        Drawable nameText = new Drawable();
        Drawable titleText = new Drawable();

        /// <summary>
        /// Holds the items currently added as children, so Init can detach them before it rebuilds
        /// the list for another hero.
        /// </summary>
        List<EffectItem> addedEffects = new List<EffectItem>();

        SimpleTween fadeTween = new SimpleTween();

        public HeroOutgoingEffectsPopup(UIController parentUIController)
        {
            backgroundTop.NineRect = new Rect(0.4f, 0.5f, 0.6f, 0.55f);
            backgroundBottom.NineRect = Drawable.DefaultNineRect;

            addChild(backgroundTop);
            addChild(backgroundBottom);
            addChild(nameText);
            addChild(titleText);
        }

        public void Init(Hero hero, CrusadersGameController controller)
        {
            this.hero = hero;

            nameText.SetText(hero.Def.Name, "Verdana12", "left");

            titleText.SetText("Outgoing Buffs", "Verdana12", "left");

            // Detach the previous hero's items first; otherwise a second Init would stack two
            // lists on top of each other.
            foreach (var t in addedEffects)
                removeChild(t);
            addedEffects.Clear();

            foreach (Effect effect in hero.ActiveFormationAbilities)
            {
                EffectItem item = new EffectItem(effect, controller, hero);
                addedEffects.Add(item);
                addChild(item);
            }

            // With no active abilities the list gets a single "No Outgoing Buffs" item, so it is
            // never empty and the bottom background still has content.
            if (addedEffects.Count() == 0)
            {
                EffectItem item = new EffectItem();
                addedEffects.Add(item);
                addChild(item);
            }
        }

        public void FadeIn()
        {

            // Stopping the tween and clearing OnFinish keeps a pending FadeOut callback from
            // firing after the popup has been faded back in.
            fadeTween.Stop();
            fadeTween.OnFinish = null;
            // The tween starts from the current Alpha, so a fade interrupted halfway carries on
            // from where it stopped.
            fadeTween.Init(FadeUpdate, SimpleTween.EaseLinear, Alpha, 1f, 0.5f);
        }

        private void FadeUpdate(float cVal)
        {
            Alpha = cVal;
        }

        public void FadeOut(Action fadeoutComplete)
        {
            fadeTween.Stop();
            fadeTween.OnFinish = (() => fadeoutComplete() );
            fadeTween.Init(FadeUpdate, SimpleTween.EaseLinear, Alpha, 0f, 0.5f);
        }

        /// <summary>
        /// Re-applies each text in Tiamat26 centred, replacing the Verdana12 left-aligned text set
        /// in Init. Items get width - 32 and sit at X 16, leaving 16 on each side; for example,
        /// width 300 gives items 268 wide.
        /// </summary>
        public void Layout(int width)
        {
            int boarderSize = 12;

            nameText.TextAreaWidth = width;
            nameText.SetText(nameText.GetText(), "Tiamat26", "center");
            nameText.Y = boarderSize;



            titleText.TextAreaWidth = width;
            titleText.SetText(titleText.GetText(), "Tiamat26", "center");
            titleText.Y = nameText.Y + nameText.Height + boarderSize;

            // The first item starts 24 below the title text (twice the 12 border).
            int y = (int)(titleText.Y + titleText.TextHeight + 2 * boarderSize);

            foreach (var item in addedEffects)
            {
                item.Layout(width - 32);
                item.X = 16f;
                item.Y = y;
                // Each item moves y down by its own height plus a 24 gap, so after the loop y
                // includes a trailing gap below the last item.
                y += (int)item.Height + 2 * boarderSize;
            }

            backgroundTop.Width = width;
            // The top height counts only the two text heights plus 24, not the gap above the list.
            // For example, text heights 30 and 30 give 84.
            backgroundTop.Height = (2 * boarderSize) + nameText.TextHeight + titleText.TextHeight;
            backgroundBottom.Y = backgroundTop.Y + backgroundTop.Height;
            backgroundBottom.Width = width;
            // The bottom section runs from the end of the top section down to the final y, so it
            // grows with the number and size of items.
            backgroundBottom.Height = y - backgroundTop.Height;
        }

        /// <summary>
        /// One boxed entry with a title and an optional description. The parameterless constructor
        /// builds the placeholder, which has a title only.
        /// </summary>
        private class EffectItem : Drawable
        {
            Drawable background = new Drawable("FancyInnerContainerBox");
            Drawable titleText = new Drawable();
            Drawable descriptionText = new Drawable();

            public EffectItem()
            {
                addChild(background);
                background.NineRect = Drawable.DefaultNineRect;

                addChild(titleText);

                titleText.SetText("No Outgoing Buffs", "Verdana12", "left");
            }

            public EffectItem(Effect effect, CrusadersGameController gameController, Hero hero)
            {
                addChild(background);
                background.NineRect = Drawable.DefaultNineRect;

                addChild(titleText);
                addChild(descriptionText);

                titleText.SetText(effect.Name, "Verdana12", "left");

                // The description text is produced by the effect's definition from the controller,
                // the effect's source and the hero.
                descriptionText.SetText(effect.Def.GetEffectDescription(gameController, effect.Source, hero), "Verdana12", "left");
            }

            /// <summary>
            /// The box height is 8 + title height + 8, plus description height + 8 when there is a
            /// description; for example, 20 and 36 give 36 + 44 = 80.
            /// </summary>
            public void Layout(int width)
            {
                background.Width = width;

                int boarderSize = 8;

                titleText.TextAreaWidth = width - (2 * boarderSize);
                titleText.SetText(titleText.GetText(), "Tiamat20", "left");
                titleText.X = boarderSize;
                titleText.Y = boarderSize;

                background.Height = background.Height = boarderSize + titleText.TextHeight + boarderSize;

                // Only items with non-empty description text get a second row. The placeholder
                // never sets a description, so its box stays at title height.
                if (descriptionText.GetText() != string.Empty)
                {
                    descriptionText.TextAreaWidth = width - (2 * boarderSize);
                    descriptionText.SetText(descriptionText.GetText(), "Tiamat18", "left");
                    descriptionText.X = boarderSize;
                    descriptionText.Y = titleText.Y + titleText.TextHeight + boarderSize;
                    background.Height += descriptionText.TextHeight + boarderSize;
                }

            }

        }
    }
}
