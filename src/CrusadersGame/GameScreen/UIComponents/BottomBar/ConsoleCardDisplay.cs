/*
 * Lays out a row of thirteen console cards, with slot 0 a spell card and slots 1 to 12 hero cards,
 * and places an enlarged detail box over the selected slot. Init gathers the in-seat heroes, binds
 * each hero card to one, rebuilds the child order around the selected index, and shows the spell
 * or hero detail box. Layout then squeezes the row into the given width so the wider selected slot
 * still fits. ChangeMode slides the whole row with a tween. The selected index decides which box
 * gets LevelUp and whether Drag does anything. ShiftCard only reports a neighbour; moving the
 * selection means calling Init again with the new index.
 */
using Corale.Colore.Core;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    public class ConsoleCardDisplay : Drawable
    {
        public static readonly int BaseWidth = 1728;
        public static readonly int BaseHeight = 184;

        private ConsoleSelectedHeroCard heroBox;
        private ConsoleSelectedSpellCard spellBox;

        private ConsoleSelectedCard currentBox;
        
        private CrusadersGameController controller;

        private List<Hero> heroes = new List<Hero>();
        /// <summary>
        /// Fixed size: one spell slot plus twelve hero slots; Init and Layout both depend on this
        /// count.
        /// </summary>
        private ConsoleCard[] cards = new ConsoleCard[13];

        private int padding = 10;

        /// <summary>
        /// 0 means the spell card; any n above 0 means the hero card bound to heroes[n - 1].
        /// </summary>
        private int selectedCardIndex;

        private float scale;

        public ConsoleCardDisplay(CrusadersGameController controller)
        {
            this.controller = controller;
            heroBox = new ConsoleSelectedHeroCard(controller);
            spellBox = new ConsoleSelectedSpellCard(controller);

            cards[0] = new ConsoleSpellCard(controller);
            for (int i = 1; i < cards.Length; i++)
            {
                cards[i] = new ConsoleHeroCard(controller);
            }
        }

        public ConsoleCard SelectedCard
        {
            get
            {
                return cards[selectedCardIndex];
            }
        }

        public void Init(int selectedSeat)
        {
            // Heroes are collected seat by seat in the dictionary's key order, skipping any not in
            // a seat, so the list order decides which card shows which hero.
            Dictionary<int, List<Hero>> heroesBySeatID = controller.ActiveCampaignData.HeroHandler.HeroesBySeatID;
            heroes.Clear();
            foreach (int seatID in heroesBySeatID.Keys)
            {
                foreach (Hero hero in heroesBySeatID[seatID])
                {
                    if (hero.InSeat)
                    {
                        heroes.Add(hero);
                    }
                }
            }

            selectedCardIndex = selectedSeat;
            if (selectedCardIndex == 0)
            {
                spellBox.Init();
            }
            else
            {
                // Requires selectedSeat - 1 to be a valid index into heroes.
                heroBox.Init(heroes[selectedSeat - 1]);
            }

            cards[0].Init();
            // Every hero slot is filled, so heroes must hold at least twelve entries or the
            // indexing throws.
            for (int i = 1; i < cards.Length; i++)
            {
                ((ConsoleHeroCard)cards[i]).Init(heroes[i - 1]);
            }

            // Removing every card first lets the two loops below re-add them in a chosen order.
            foreach (ConsoleCard consoleCard in cards)
            {
                removeChild(consoleCard);
            }

            // Cards left of the selection are added left to right with their icon on the left. The
            // rest are added from the far end back to the selection with the icon on the right.
            // The selected card is therefore the last card added, and each neighbour is added
            // after the one further out.
            for (int i = 0; i < selectedCardIndex; i++)
            {
                addChild(cards[i]);
                cards[i].SetIndicatorPosition(false);
            }

            for (int i = cards.Length - 1; i >= selectedCardIndex; i--)
            {
                addChild(cards[i]);
                cards[i].SetIndicatorPosition(true);
            }

            // The detail box is added after all cards, so it is the last child.
            removeChild(heroBox);
            removeChild(spellBox);
            if (selectedCardIndex == 0)
                addChild(spellBox);
            else
                addChild(heroBox);
        }

        /// <summary>
        /// Clamps selectedCardIndex + direction to 0..12 and returns that card, or null when
        /// clamping leaves the index unchanged; selectedCardIndex itself is not modified.
        /// </summary>
        public ConsoleCard ShiftCard(int direction)
        {
            var oldIndex = selectedCardIndex;
            var newIndex = Math.Max(0, Math.Min(oldIndex + direction, cards.Length - 1));

            if (oldIndex == newIndex)
                return null;

            return cards[newIndex];
        }

        public void LevelUp()
        {
            if (selectedCardIndex == 0)
            {
                spellBox.LevelUp();
            }
            else
            {
                heroBox.LevelUp();
            }
        }

        public void Layout(int width, int height)
        {
            scale = (float)width / (float)BaseWidth;

            spellBox.Layout((int)(ConsoleSelectedCard.BaseWidth * scale), (int)(ConsoleSelectedCard.BaseHeight * scale));
            heroBox.Layout((int)(ConsoleSelectedCard.BaseWidth * scale), (int)(ConsoleSelectedCard.BaseHeight * scale));

            var cardWidth = (int)(ConsoleCard.BaseWidth * scale);
            var selectedWidth = (int)(ConsoleSelectedCard.BaseWidth * scale);
            var scaledSelectedWidth = (int)(selectedWidth * ConsoleSelectedCard.MaxScale);

            // This is the width the row would need if nothing overlapped; the excess is spread
            // evenly over the twelve unselected cards. Example at width 1728 (scale 1) with a
            // scaled selected width of 300: 300 + 12·160 = 2220, then (2220 − 1728) / 12 = 41 by
            // integer division, so each unselected card advances 119.
            var currentWidth = scaledSelectedWidth + (cards.Length - 1) * cardWidth;
            var widthIncrement = (currentWidth - width) / (cards.Length - 1);
            var actualCardWidth = cardWidth - widthIncrement;

            // Half of what MaxScale adds to the selected box; it shifts the box right so the box
            // grows about its own centre.
            var extraWidth = (int)((scaledSelectedWidth - selectedWidth) / 2f);

            var currentX = 0;

            for (int i = 0; i < cards.Length; i++)
            {
                if (i == selectedCardIndex)
                {
                    currentX += extraWidth;
                }
                // Each card is still sized at the full cardWidth; only its advance is reduced, so
                // neighbours overlap.
                cards[i].Layout(cardWidth, height);
                cards[i].X = currentX;

                if (i == selectedCardIndex)
                {
                    heroBox.X = cards[i].X;
                    spellBox.X = cards[i].X;

                    // Undoes the earlier shift and steps past the enlarged box, minus one normal
                    // advance.
                    currentX += -extraWidth + scaledSelectedWidth - actualCardWidth;
                }
                else
                {
                    currentX += actualCardWidth;
                }
            }
        }

        public void Update(float timeElapsed)
        {
            // Only the hero box is updated here; the spell box gets no update call.
            heroBox.Update(timeElapsed);
        }

        public void Drag(bool dragging)
        {
            // With the spell card selected nothing happens; otherwise the selected hero card shows
            // or hides its drag clip.
            if (selectedCardIndex == 0)
                return;
            ((ConsoleHeroCard)cards[selectedCardIndex]).Drag(dragging);
        }

        private SimpleTween moveTween = new SimpleTween();
        private float tweenOffsetY;

        public void ChangeMode(bool inThisMode)
        {
            heroBox.ChangeMode(inThisMode);
            spellBox.ChangeMode(inThisMode);
            // Slides from the current offset to 0 when this mode becomes active and to 140 × scale
            // when it is left, linearly over 0.15.
            moveTween.Init(y => TweenMoveStep(y), SimpleTween.EaseLinear, tweenOffsetY, inThisMode ? 0 : 140 * scale, 0.15f);
        }

        private void TweenMoveStep(float offset)
        {
            // Storing the offset lets a new tween start from wherever the previous one stopped.
            tweenOffsetY = offset;
            heroBox.Y = tweenOffsetY;
            spellBox.Y = tweenOffsetY;

            for(int i = 0; i < cards.Length; i++)
            {
                cards[i].Y = tweenOffsetY;
            }
        }

        public void OnGamepadSelectionChanged(bool selected)
        {
            heroBox.OnGamepadSelectionChanged(selected);
            spellBox.OnGamepadSelectionChanged(selected);
        }

        public IGamepadElement[] GetAllGamepadElements()
        {
            // The array is returned directly, so callers share it with this display.
            return cards;
        }

        public IGamepadElement GetDefaultGamepadElement()
        {
            // There is no default element while the spell card is selected.
            if (selectedCardIndex == 0)
                return null;
            return cards[selectedCardIndex];
        }
    }
}
