/*
 * Builds and lays out the bar of ultimate-attack buttons for the heroes in the current formation,
 * with a familiar slot strip drawn behind it. Init is the rebuild path: it subscribes once to the
 * campaign's hero and attack events, returns each existing button to a pool, takes one button per
 * eligible hero ordered by seat, and lays them out left to right. Hero-slot and ultimate-change
 * events call Init again, while attack start and end events only refresh the matching button. A
 * button click reaches UltimateClicked, which queues the attack when the rules allow it.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen.Familiars;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.UltimatesBar
{
    public class UltimatesBar : Drawable
    {
        private CrusadersGameController controller;

        private UIController uiController;

        private bool eventsAdded;

        private UltimateBarFamiliarSlots familiarSlots;

        protected BottomBarTopPiece background = new BottomBarTopPiece();

        private ObjectPool<UltimatesBarItem, CrusadersGameController> ultimateItemPool = new ObjectPool<UltimatesBarItem, CrusadersGameController>();

        private List<UltimatesBarItem> ultimateItems = new List<UltimatesBarItem>();

        public float BackgroundWidth
        {
            get { return barWidth; }
        }

        private float barWidth = 0;

        public UltimatesBar(UIController uiController)
        {
            this.uiController = uiController;
            this.controller = uiController.GameController;

            addChild(background);
			background.NineRect = DefaultNineRect;
            background.Width = 380;
        }
			
        public void Init()
        {
            // The guard keeps repeated Init calls from subscribing the handlers more than once.
            if (!eventsAdded)
            {
                controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged += HeroChangedEvent;
                controller.ActiveCampaignData.EventDispatcher.HeroAttackStarted += HeroAttackChanged;
                controller.ActiveCampaignData.EventDispatcher.HeroAttackEnded += HeroAttackDone;
                controller.ActiveCampaignData.EventDispatcher.HeroUltimateAttackChanged += HeroUltimateAttackChanged;
            }

            eventsAdded = true;

            // Only slots holding a hero of type Hero that has an ultimate attack get a button,
            // sorted by seat ID.
            List<Hero> newItems = (controller.Formation.Slots
                .Where(slot => slot.HasHero && slot.GetHero().Type == Hero.HeroType.Hero && slot.GetHero().UltimateAttack != null)
                .Select(slot => slot.GetHero()))
                .OrderBy(h => h.Def.SeatID)
            .ToList();

            // remove all items
            ultimateItems.ForEach(item =>
            {
                // Old buttons are detached and handed back to the pool before the loop below takes
                // buttons from it.
                item.RemoveFromParent();
                ultimateItemPool.ReturnObject(item);
            });
            ultimateItems.Clear();

			for (int i = 0; i < newItems.Count; i++)
            {
				var hero = newItems[i];
                UltimatesBarItem item = ultimateItemPool.GetNextObject(uiController.GameController);

				// Hotkey numbers run 1 to 9 by position, the tenth button gets 0 and any later
				// button gets -1, which UltimatesBarItem shows as an empty label; with 11 heroes
				// the last two get 0 and -1.
				int number = i + 1;
				if (number == 10)
					number = 0;
				if (number > 10)
					number = -1;

				item.Init(hero, number);

                item.OnUltimateUsed = UltimateClicked;

				addChild(item);

				ultimateItems.Add(item);
            }

            // The background and the familiar slots are enabled only while at least one button
            // exists.
            background.Visible = ultimateItems.Any();

            if (familiarSlots == null)
            {
                // Created on the first Init and inserted at child index 0 so it is drawn beneath
                // the bar; Layout and Update use it, so they need Init to have run first.
                familiarSlots = new UltimateBarFamiliarSlots(controller.GameScreen.UIController.FamiliarDisplay, this);
                addChildAt(familiarSlots, 0);
            }
            familiarSlots.Enabled = background.Visible;

            Layout();
        }

        /// <summary>
        /// Rebuilds the bar when the hero's ultimate was removed or when a hero without a button
        /// gains one; otherwise only re-initialises the existing button so it picks up the new
        /// attack while keeping its hotkey.
        /// </summary>
        public void HeroUltimateAttackChanged(ActiveCampaignData e, Hero hero, AttackDef attack)
        {
            bool controllerAdded = false;
            foreach (var item in ultimateItems)
            {
                if (item.HasParent && item.Hero == hero)
                {
                    controllerAdded = true;

                    if (attack == null)
                    {
                        // remove from the ultimatesbar
                        Init();
                    }
                    else
                    {
                        // change the ultimateicon
                        item.Init(hero, item.Hotkey);
                    }
                    break;
                }
            }

			if ((controllerAdded == false) && (attack != null))
            { 
                // add
                Init();
            }
        }


        private void HeroAttackDone(ActiveCampaignData e, Hero hero, HeroAttackInstance attack)
        {
            HeroAttackChanged(e, hero, attack);
        }

        private void HeroAttackChanged(ActiveCampaignData e, Hero hero, HeroAttackInstance attack)
        {
			// Non-ultimate attacks are ignored; only the button of the hero whose ultimate started
			// or ended is refreshed.
			if (attack.AttackDef != hero.UltimateAttack)
				return;

			foreach (var item in ultimateItems)
			{
				if (item.HasParent && (item.Hero == hero))
				{
					item.UpdateButtonEnabled();
				}
			}
        }

        private void HeroChangedEvent(ActiveCampaignData acd, Hero hero)
        {
            Init();
        }

        /// <summary>
        /// A click does nothing while a cinematic is showing, when no rules are loaded, or when the
        /// rules forbid ultimates; otherwise the attack is queued.
        /// </summary>
        public void UltimateClicked(Hero hero, AttackDef attack)
        {
            if (uiController.CinematicPopup.CinematicShowing)
            {
                return;
            }

            if (controller.CurrentRules == null || !controller.CurrentRules.AllowUltimates)
            {
                return;
            }

            attack.Queue();
        }

        public void Layout()
        {
            // Buttons start 16 pixels from the left with 10 pixels between them, and 16 pixels are
            // added after the last one. With two 40-pixel buttons X is 16 and 66, paddingX ends at
            // 116, and the width is 116 - 10 + 16 = 122; with no buttons it is 22.
            int hPadding = 16;
            int paddingX = hPadding;
            int paddingBetween = 10;
           
			for (int i = 0; i < ultimateItems.Count; i++)
            {
                UltimatesBarItem item = ultimateItems[i];
                item.X = paddingX;
                item.Y = -8;
                paddingX += item.GetWidth() + paddingBetween;
                item.Layout();
            } 

			float width = paddingX - paddingBetween + hPadding;

            background.Layout((int)width, 35);

            // barWidth is stored before the action bar is repositioned, so BackgroundWidth already
            // reports the new width during that call.
            barWidth = width;

            uiController.UpdateActionBarPosition();
            familiarSlots.UpdateLayout();
            familiarSlots.Y = -32;
        }

        public void Update(float timeElapsed)
        {
            foreach (var item in ultimateItems)
            {
                item.Update(timeElapsed);
            }

            familiarSlots.Update(timeElapsed);
        }

        public UltimatesBarItem GetRandomAvailableUltimate()
        {
            var availableItems = new List<UltimatesBarItem>();
            foreach (var ultimateItem in ultimateItems)
            {
                if (ultimateItem.Hero != null
                    && ultimateItem.Hero.UltimateAttack.Ready
                    && !ultimateItem.Hero.UltimateAttack.Queued)
                {
                    availableItems.Add(ultimateItem);
                }
            }

            if (availableItems.Count > 0)
            {
                // Scales the random value to the list length to pick a ready, unqueued ultimate:
                // with three candidates a value of 0.5 selects index 1. Returns null when none is
                // available.
                return availableItems[(int) (Utils.RandomDouble() * availableItems.Count)];
            }

            return null;
        }


        /// <summary>
        /// Returns the first button whose hero has the given definition ID, or null when none
        /// matches.
        /// </summary>
        public UltimatesBarItem GetHeroUltimate(int heroId)
        {
			foreach (var ultimateItem in ultimateItems)
			{
				if (ultimateItem.Hero != null && ultimateItem.Hero.Def.ID == heroId)
				{
                    return ultimateItem;
				}
			}

            return null;
        }
    }
}
