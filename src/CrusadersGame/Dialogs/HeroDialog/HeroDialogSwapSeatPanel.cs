/*
 * Shows a popup that lists the heroes who could take the seated hero's place, and performs the
 * swap when one of them is chosen. Show records the seated hero, its slot and the candidate list,
 * fills the scroll pane and sizes the panel. The scroll pane builds pooled rows on demand, and
 * each row calls back into SwapButtonPressed. A full-screen, faint layer behind the panel closes
 * the panel when clicked. Tutorial options can turn off scrolling while they are active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameScreen;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityEngine;

namespace CrusadersGame.Dialogs.HeroDialog
{
    public class HeroDialogSwapSeatPanel : Drawable
    {
        private CrusadersGameController controller;
        private Drawable background = new Drawable("BGStandard");
        private Drawable closeWindowOutOfBounds = new Drawable();
        private GenericDialogBackground.FlairContainer flair = new GenericDialogBackground.FlairContainer();
        private ScrollWindow<Hero, HeroSwapSeatListItem> scrollPane = new ScrollWindow<Hero, HeroSwapSeatListItem>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);

        private List<Hero> availableHeros = new List<Hero>();

        int levelUpAmount = 1;
        readonly int scrollItemSpacing = 6;

        private Hero seatedHero;

        ObjectPool<HeroSwapSeatListItem> itemPool = new ObjectPool<HeroSwapSeatListItem>();
        List<HeroSwapSeatListItem> activeItems = new List<HeroSwapSeatListItem>();

        public HeroDialogSwapSeatPanel()
        {
            background.NineRect = Drawable.DefaultNineRect;

            flair.Init();
            foreach(Drawable d in flair.AllFlairs()) {
                d.MouseEnabled = false;
            }

            // Added first, so the click-catching layer sits beneath the background and the list,
            // and only clicks outside the panel reach it.
            addChild(closeWindowOutOfBounds);
            addChild(background);
            addChild(scrollPane);
            addChild(flair);

            scrollPane.DisplayItemSource = GetListItem;
            scrollPane.DisplayItemReturn = ReturnListItem;

            closeWindowOutOfBounds.Alpha = 0.2f;
            closeWindowOutOfBounds.Events.MouseDown += Hide;
        }

        private int slotId;
        private bool addedEvents = false;
        public void Show(CrusadersGameController controller, Hero seatedHero, List<Hero> availableHeros) {
            slotId = seatedHero.SlotID;
            this.controller = controller;
            this.seatedHero = seatedHero;
            this.availableHeros = availableHeros;
            // The tutorial handlers are subscribed once for the panel's lifetime, so repeated Show
            // calls on a reused panel don't stack them.
            if (!addedEvents)
            {
                addedEvents = true;
                controller.TutorialEvents.OnTutorialOptionAdded += TutorialOptionAdded;
                controller.TutorialEvents.OnTutorialOptionRemoved += TutorialOptionRemoved;
            }
            UpdateHeros();
            scrollPane.SetScrollPercent(0);
            this.Layout();
        }

        void TutorialOptionAdded(string option)
        {
            // While this tutorial option is active, the list is pinned to its top.
            if (option == "no_swap_pane_scroll")
            {
                scrollPane.ScrollBar.AllowScroll = false;
                scrollPane.ScrollPane.SetScrollPercent(0);
            }
        }

        void TutorialOptionRemoved(string option)
        {
            if (option == "no_swap_pane_scroll")
            {
                scrollPane.ScrollBar.AllowScroll = true;
            }
        }

        public Drawable Background { get { return background; } }
        public ScrollWindow<Hero, HeroSwapSeatListItem> ScrollPane { get { return scrollPane; } }

        public void Hide(Drawable c = null)
        {
            RemoveFromParent();
        }

        private void UpdateHeros()
        {
            scrollPane.Clear();
              foreach (Hero hero in availableHeros)
              {
                  // The seated hero is skipped by reference. Each row's height includes the
                  // spacing gap.
                  if (hero == this.seatedHero)
                      continue;

                  scrollPane.AddItem(hero, HeroSwapSeatListItem.FixedWidth, (HeroSwapSeatListItem.FixedHeight + scrollItemSpacing));
              } 
        }

        void ReturnListItem(HeroSwapSeatListItem returnItem)
        {
            activeItems.Remove(returnItem);
            itemPool.ReturnObject(returnItem);
        }

        /// <summary>
        /// Rows are taken from the pool when the scroll pane displays them, and activeItems tracks
        /// every row currently out of the pool.
        /// </summary>
        HeroSwapSeatListItem GetListItem(Hero hero) {            
			HeroSwapSeatListItem item = itemPool.GetNextObject();

            item.Init(controller, slotId, hero, SwapButtonPressed);
            
			activeItems.Add(item);

			return item;
        }

        void SwapButtonPressed(HeroSwapSeatListItem swapSeat)
        {
            // The panel closes before any checks, so a swap that is refused still dismisses it.
            Hide(); 

            // For a benched seat, only the seat flags are exchanged and no formation slot is
            // touched.
            if (seatedHero.Benched) {
                seatedHero.InSeat = false;
                swapSeat.Hero.InSeat = true;
            }

            if (!seatedHero.Benched) {
                // A locked slot, a hero the current rules force into use, or heroes whose tags
                // don't match each end the swap with no change and no seat events fired.
                FormationSlot seatedHeroSlot = controller.Formation.Slots[seatedHero.SlotID];
                if (seatedHeroSlot.Locked) {
                    return;
                }

                if (controller != null && controller.CurrentRules != null && controller.CurrentRules.ForceUseHeroes != null && 
                    controller.CurrentRules.ForceUseHeroes.Contains(seatedHero.Def.ID)) {
                    return;
                }

                if (!controller.Formation.CheckMatchingTags(seatedHero, swapSeat.Hero))
                {
                    return;
                }

                seatedHero.InSeat = false;
                swapSeat.Hero.InSeat = true;

                seatedHeroSlot.Init(null);
                seatedHero.HeroBeingBenched();

                // The incoming hero always takes the seat, but it fills the formation slot only
                // when it has been levelled and is not barred by the area's blocking rule.
                // Otherwise the slot stays empty after the Init(null) above.
                bool shouldPlaceInSlot = swapSeat.Hero.Level > 0;

                if (swapSeat.Hero.Blocked && controller.CurrentRules.HeroesBlockedByArea != null && !controller.CurrentRules.HeroesBlockedByArea.CanFieldBlockedCrusaders)
                {
                    shouldPlaceInSlot = false;
                }

                if (shouldPlaceInSlot) {
                    seatedHeroSlot.Init(swapSeat.Hero);
                    swapSeat.Hero.SlotUpdated(seatedHeroSlot);
                }

                controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
            }

            // Both events carry the outgoing hero's seat ID, which is also the seat the new hero
            // now holds.
            controller.ActiveCampaignData.EventDispatcher.FireSeatChanged(seatedHero.Def.SeatID);
            controller.ActiveCampaignData.EventDispatcher.FireSeatSwapped(seatedHero.Def.SeatID);
        }

        public void Layout() {
            int border = 12;
            background.Width = HeroSwapSeatListItem.FixedWidth + 2 * border;
            background.Height = HeroSwapSeatListItem.FixedHeight + 2 * border;
            
            // Captured before the width is widened, so the list keeps the narrower width and the
            // scroll bar sits in the added space.
            float scrollWidth = background.Width;
            // With 1 to 3 rows, the panel grows to fit them exactly and has no scroll bar. For
            // example, 2 rows give FixedHeight + 24 + (FixedHeight + 6). With 0 or 4 or more rows,
            // it shows three rows and a scroll bar. It then widens by exactly the scroll bar's
            // width, because the border of 12 is taken away and the spacing of 2 × 6 is added
            // back.
            if (scrollPane.ItemCount < 4 && scrollPane.ItemCount > 0) {
                background.Height += (HeroSwapSeatListItem.FixedHeight + scrollItemSpacing) * (scrollPane.ItemCount - 1);
                scrollPane.RemoveScrollBar();
            }
            else {
                background.Height += (HeroSwapSeatListItem.FixedHeight + scrollItemSpacing) * 2;
                background.Width += scrollPane.ScrollBar.Width - border + 2 * scrollItemSpacing;
                scrollPane.AddScrollBar();
            }
            flair.SetPositions(this.background);
            scrollPane.Layout((int)scrollWidth, (int)background.Height - 2 * border);
            scrollPane.X = border;
            scrollPane.Y = border;
            scrollPane.Enabled = true;

            closeWindowOutOfBounds.GetSprite().SetAsBox(GameSettings.ScreenWidth, GameSettings.ScreenHeight, Color.black, Color.black);
            VectorD pos = LocalToGlobal(new VectorD(0, 0));
            // Offsetting by the panel's own screen position makes the full-screen layer start at
            // the screen's top-left corner wherever the panel is placed.
            closeWindowOutOfBounds.X = -ScreenX;
            closeWindowOutOfBounds.Y = -ScreenY;
        }       
    }

}
