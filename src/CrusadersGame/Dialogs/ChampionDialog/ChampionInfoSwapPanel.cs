/*
 * Shows the heroes that could take the seated hero's place as a horizontally scrolling row, and
 * swaps heroes when one is clicked or when Swap cycles to the next hero. Init stores the seated
 * hero and the candidate list, refills the scroll window and lays the panel out at its base size.
 * The scroll window builds its visible entries through GetListItem and ReturnListItem, which
 * recycle select boxes from a pool. On console the arrow buttons are removed and a Y-button prompt
 * sits at the left instead, with the scroll window widened to match.
 */
using CrusadersGame.GameScreen;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityGameEngine.GamePad;
using UnityEngine;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoSwapPanel : Drawable
    {
        /// <summary>
        /// Raised at the start of every click, before any swap check, so it fires even when the
        /// swap is refused.
        /// </summary>
        public Action<Hero> OnHeroSelected;
        private CrusadersGameController controller;
        private Hero seatedHero;

        public const int BaseWidth = 250;
        public const int BaseHeight = 120;

        private readonly int scrollItemSpacing = 6;

        /// <summary>
        /// Computed in Layout from the vertical gap below the arrow buttons and reused as the
        /// horizontal inset.
        /// </summary>
        private int paddingX;

        private Drawable titleBG = new Drawable("ContainerBox1");
        private Drawable title = new Drawable();

        private Drawable scrollWindowBG = new Drawable("BGStandard");
        private DrawableButton leftButton = new DrawableButton("Button_SimpleYellow");
        private DrawableButton rightButton = new DrawableButton("Button_SimpleYellow");
        private Drawable leftIcon = new Drawable("Icon_ScrollArrow");
        private Drawable rightIcon = new Drawable("Icon_ScrollArrow");

        private ScrollWindow<Hero, ChampionInfoSelectBox> scrollWindow = new ScrollWindow<Hero, ChampionInfoSelectBox>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);
        private List<Hero> availableHeros = new List<Hero>();

        private ObjectPool<ChampionInfoSelectBox> itemPool = new ObjectPool<ChampionInfoSelectBox>();
        private List<ChampionInfoSelectBox> activeItems = new List<ChampionInfoSelectBox>();

        private ConsoleButton swapButton = new ConsoleButton();

        public ChampionInfoSwapPanel()
        {
            addChild(titleBG);
            titleBG.NineRect = DefaultNineRect;

            addChild(title);
            title.SetText("Available Swaps", "Verdana16", "left");

            addChild(scrollWindowBG);
            scrollWindowBG.NineRect = DefaultNineRect;

            addChild(leftButton);
            addChild(leftIcon);
            addChild(rightButton);
            addChild(rightIcon);
            addChild(scrollWindow);

            leftButton.NineRect = DefaultNineRect;
            rightButton.NineRect = DefaultNineRect;
            leftButton.SetHeight(64);
            leftButton.SetWidth(30);
            rightButton.SetHeight(64);
            rightButton.SetWidth(30);

            leftButton.OnClick = LeftButtonClicked;
            rightButton.OnClick = RightButtonClicked;

            rightIcon.ScaleX = -1;

            scrollWindow.RemoveScrollBar();
            scrollWindow.Horz = true;

            scrollWindow.DisplayItemSource = GetListItem;
            scrollWindow.DisplayItemReturn = ReturnListItem;

            leftIcon.MouseEnabled = false;
            rightIcon.MouseEnabled = false;

            if (GameSettings.IsConsole)
            {
                removeChild(leftButton);
                removeChild(leftIcon);
                removeChild(rightButton);
                removeChild(rightIcon);

                swapButton.Init(new ConsoleButtonData(GamepadButton.Y));
                addChild(swapButton);
            }
        }

        public void Init(CrusadersGameController controller, Hero seatedHero, List<Hero> availableHeros)
        {
            if (this.controller == null)
            {
                this.controller = controller;
            }

            this.seatedHero = seatedHero;
            this.availableHeros = availableHeros;

            UpdateHeros();

            Layout(ChampionInfoSwapPanel.BaseWidth, ChampionInfoSwapPanel.BaseHeight);
        }

        private void UpdateHeros()
        {
            scrollWindow.Clear();

            foreach (Hero hero in availableHeros)
            {
                // The seated hero is left out, so the row shows only alternatives.
                if (hero == seatedHero)
                    continue;

                // Each entry is 70 wide (64 plus spacing) and 64 tall.
                scrollWindow.AddItem(hero, 64 + scrollItemSpacing, 64);
            }
        }

        /// <summary>
        /// The seatedHero field is not changed here, so it still names the outgoing hero until the
        /// next Init.
        /// </summary>
        private void HeroClicked(Hero hero)
        {
            if (OnHeroSelected != null)
                OnHeroSelected(hero);

            // The seat flags change only once the swap goes ahead. An early return skips both
            // seat events.
            if (!seatedHero.Benched)
            {
                // The seated hero's slot is found by its SlotID. The swap is cancelled if the slot
                // is locked, if the current rules force the seated hero to be used, or if the two
                // heroes' tags do not match.
                FormationSlot slot = controller.Formation.Slots[seatedHero.SlotID];

                if (slot.Locked)
                    return;

                if (controller != null && controller.CurrentRules != null && controller.CurrentRules.ForceUseHeroes != null && controller.CurrentRules.ForceUseHeroes.Contains(seatedHero.Def.ID))
                    return;

                if (!controller.Formation.CheckMatchingTags(seatedHero, hero))
                    return;

                seatedHero.InSeat = false;
                hero.InSeat = true;

                // The slot is emptied before the new hero is placed, and it stays empty if the new
                // hero cannot be placed.
                slot.Init(null);
                seatedHero.HeroBeingBenched();

                // A hero can be placed only above level 0, and not when it is blocked and the area
                // rule forbids fielding blocked heroes.
                bool canBePlaced = hero.Level > 0;
                if (hero.Blocked && controller.CurrentRules.HeroesBlockedByArea != null && !controller.CurrentRules.HeroesBlockedByArea.CanFieldBlockedCrusaders)
                    canBePlaced = false;

                if (canBePlaced)
                {
                    slot.Init(hero);
                    hero.SlotUpdated(slot);
                }

                controller.ActiveCampaignData.DisplayValuesUpdated();
            }
            else
            {
                // For a benched seated hero no slot is touched; only the seat flags move.
                seatedHero.InSeat = false;
                hero.InSeat = true;
            }

            //Hero has been cleared out of his seat
            controller.ActiveCampaignData.EventDispatcher.FireSeatChanged(seatedHero.Def.SeatID);
            //Seat is filled with selected hero
            controller.ActiveCampaignData.EventDispatcher.FireSeatSwapped(seatedHero.Def.SeatID);
        }

        private void LeftButtonClicked()
        {
            scrollWindow.ScrollPane.ScrollUpOneItem();
        }

        private void RightButtonClicked()
        {
            scrollWindow.ScrollPane.ScrollDownOneItem();
        }

        public void Swap()
        {
            // Picks the hero after the seated one, wrapping: with four heroes and the seated one
            // at index 3 it picks index 0. If the seated hero is the only entry the index comes
            // back to itself and nothing happens. If the seated hero is missing, IndexOf gives -1
            // and index 0 is chosen. The list must not be empty, or the modulo divides by zero.
            int selectedHero = (availableHeros.IndexOf(seatedHero) + 1) % availableHeros.Count;

            if(availableHeros.IndexOf(seatedHero) != selectedHero)
            {
                HeroClicked(availableHeros[selectedHero]);
            }
        }
        
        /// <summary>
        /// Called by the scroll window when it releases an entry; the box goes back to the pool for
        /// reuse.
        /// </summary>
        private void ReturnListItem(ChampionInfoSelectBox returnItem)
        {
            activeItems.Remove(returnItem);
            itemPool.ReturnObject(returnItem);
        }

        private ChampionInfoSelectBox GetListItem(Hero hero)
        {
            ChampionInfoSelectBox next = itemPool.GetNextObject();
            activeItems.Add(next);
            next.Init(hero);
            // The click handler is set again on each reuse of a pooled box.
            next.OnClicked = HeroClicked;

            return next;
        }

        public void Layout(int width, int height)
        {
            int titleHeight = 30;
            titleBG.Width = width;
            titleBG.Height = titleHeight;
            title.X = titleBG.X + ((titleBG.Width - title.TextWidth) / 2f);
            title.Y = titleBG.Y + ((titleBG.Height - title.TextHeight) / 2f);

            int padding = 5;
            scrollWindowBG.X = titleBG.X;
            scrollWindowBG.Y = titleBG.Y + titleBG.Height + padding;
            scrollWindowBG.Width = width;
            scrollWindowBG.Height = height - titleHeight - padding;

            // At the base 250x120 size the scroll background spans Y 35 to 120 and the 64-tall
            // buttons sit at Y 44.5. That makes paddingX (int)(120-108.5)=11, so the side inset
            // matches the gap below the buttons.
            leftButton.Y = scrollWindowBG.Y + (scrollWindowBG.Height - leftButton.Height) / 2f - 1f;
            paddingX = (int)(scrollWindowBG.Y + scrollWindowBG.Height - (leftButton.Y + leftButton.Height));
            leftButton.X = scrollWindowBG.X + paddingX;
            leftIcon.X = leftButton.X + ((leftButton.Width - leftIcon.Width) / 2f);
            leftIcon.Y = leftButton.Y + ((leftButton.Height - leftIcon.Height) / 2f);

            rightButton.X = scrollWindowBG.X + scrollWindowBG.Width - paddingX - rightButton.Width;
            rightButton.Y = leftButton.Y;
            // The right icon is mirrored by ScaleX -1, so its X adds its absolute width instead of
            // subtracting it, which lands it centred in the button.
            rightIcon.X = rightButton.X + ((rightButton.Width + Math.Abs(rightIcon.Width)) / 2f);
            rightIcon.Y = rightButton.Y + ((rightButton.Height - rightIcon.Height) / 2f);

            // The scroll window fills the space between the buttons: 250-(30+30+44)=146 wide at
            // base size.
            int scrollWidth = width - (int)(leftButton.Width + rightButton.Width + (4 * paddingX));
            scrollWindow.Layout(scrollWidth, 64, 1, new Vector2(), true);
            scrollWindow.X = leftButton.X + leftButton.Width + paddingX;
            scrollWindow.Y = leftButton.Y + 2f;

            if (GameSettings.IsConsole)
            {
                // The console buttons are gone, so the window is laid out again to the right of
                // the Y prompt, keeping the Y set above.
                paddingX = 10;
                swapButton.X = paddingX;
                swapButton.Y = scrollWindowBG.Y + (scrollWindowBG.Height - swapButton.Height) / 2;

                scrollWidth = width - (int)(swapButton.Width + (3 * paddingX));
                scrollWindow.Layout(scrollWidth, 64, 1, new Vector2(), true);
                scrollWindow.X = swapButton.X + swapButton.Width + paddingX;
            }
        }
    }
}
