/*
 * Builds the gamepad selector wheel for choosing which hero fills a formation slot, and handles
 * presses on its entries. GetWheelDetails reads the slot under the gamepad cursor and takes a
 * center and wedge display from two pools for each owned hero sitting in its seat. It records each
 * hero in wheelItemLookup under its def ID and sorts the entries by seat ID. Clear empties that
 * lookup and returns the pooled objects before each rebuild. OnActivated uses the lookup and
 * activeSlot to cycle seat variants or to move, recruit or remove a hero. Gold gains and seat
 * swaps only set a dirty flag, and Update turns that flag into one Refresh per frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;

namespace CrusadersGame.GamePad
{
    public class FormationSelectionWheelHandler : WheelHandler
    {
        private CrusadersGameController controller;
        ObjectPool<FormationWheelWedgeDisplay> wedgeItemPool = new ObjectPool<FormationWheelWedgeDisplay>();
        ObjectPool<FormationWheelCenterDisplay> centerItemPool = new ObjectPool<FormationWheelCenterDisplay>();
        /// <summary>
        /// Keyed by hero def ID, the same ID passed to each wheel entry, so OnActivated can map a
        /// pressed entry back to its hero; Add throws on a repeated key, so it must be emptied
        /// before each build.
        /// </summary>
        Dictionary<int, Hero> wheelItemLookup = new Dictionary<int, Hero>();
        /// <summary>
        /// Heroes that have already caused a gold-triggered refresh since the last Clear.
        /// </summary>
        HashSet<Hero> checkedRecruitHeros = new HashSet<Hero>();

        /// <summary>
        /// Keeps the GoldGained handler from being attached again, since GetWheelDetails runs on
        /// every refresh.
        /// </summary>
        private Boolean listenersAdded = false;
        /// <summary>
        /// Slot the wheel was opened for, set on each build and read by OnActivated.
        /// </summary>
        private FormationSlot activeSlot;
        private Boolean isDirty;

        public FormationSelectionWheelHandler(CrusadersGameController controller)
        {
            this.controller = controller;
        }

         public override int WheelRadius { get => 275; }

        public override int WheelThickness { get => 100; }

        public override Color WheelWedgeTint { get => GamepadUtils.GamepadSelectorWheelColors.WedgeBase; }

        public override List<GamepadSelectorWheelDetails> GetWheelDetails()
        {
            if (!listenersAdded)
            {
                controller.ActiveCampaignData.EventDispatcher.GoldGained +=
                    new ActiveCampaignEventDispatcher.EventHandler<double, bool>(OnGoldGained);
                listenersAdded = true;
            }

            // Must run before building: it returns last build's displays to the pools and empties
            // wheelItemLookup, without which Add below would throw for a hero already listed.
            Clear();

            GamepadFormationSlot gamepadSlot = this.ElementToFormationSlot(GamepadManager.Instance.SelectedElement);
            if (gamepadSlot == null)
            {
                // No wheel is shown when the selected element is not a formation slot.
                return null;
            }
            activeSlot = gamepadSlot.ParentObject;

            // go through all heroes in the campaign

            foreach (Hero hero in controller.ActiveCampaignData.HeroHandler.Heroes)
            {
                if (!hero.Owned || !hero.InSeat)
                {
                    continue;
                }

                // HasHero is tested first so GetHero is only called on an occupied slot.
                Boolean wheelShown_HasHero = (activeSlot.HasHero && activeSlot.GetHero() == hero);

                // A hero counts as affordable only if it is in ShowHeroes and is either already
                // levelled or costs no more than current gold; e.g. Level 0, LevelCost 100, Gold
                // 80 gives false, which disables the center item.
                Boolean wheelShown_CanAfford = (
                    this.controller.ActiveCampaignData.HeroHandler.ShowHeroes.Contains(hero) && 
                    (hero.Level > 0 || this.controller.ActiveCampaignData.Gold >= hero.LevelCost));

                // can the seated hero be bought ?
                Boolean wheelShown_NotPurchasable = false;
                
                // The flag is set as soon as any other owned hero shares this hero's seat ID.
                foreach(Hero h in controller.ActiveCampaignData.HeroHandler.GetHeroesBySeatID(hero.Def.SeatID))
                {
                    if (h != hero && h.Owned)
                    {
                        wheelShown_NotPurchasable = true;
                        break;
                    }
                }

                // Start new wheel item

                FormationWheelCenterDisplay centeritem = centerItemPool.GetNextObject();
                centeritem.Init(hero, this.controller, wheelShown_HasHero, !wheelShown_CanAfford, wheelShown_NotPurchasable);

                FormationWheelWedgeDisplay wedgeitem = wedgeItemPool.GetNextObject();
                wedgeitem.Init(controller.ActiveCampaignData, hero, wheelShown_HasHero, wheelShown_NotPurchasable);

                // Fielded heroes are tinted green, benched heroes that cannot be afforded grey,
                // and the rest keep the wheel's default tint (null).
                Color? tint = null;
                if (!hero.Benched)
                {
                    tint = GamepadUtils.GamepadSelectorWheelColors.Green;
                }
                else if (!wheelShown_CanAfford)
                {
                    tint = GamepadUtils.GamepadSelectorWheelColors.Grey;
                }

                GamepadSelectorWheelDetails details = new GamepadSelectorWheelDetails(centeritem, wedgeitem, hero.Def.ID, wheelShown_CanAfford, wheelShown_HasHero, tint);
                // The first callback routes presses to OnActivated, the second defers
                // centeritem.Load until the wheel invokes it, and the third hands layout
                // completion to the wedge.
                details.SetCallbacks(
                    new Action<int, GamepadButton>(OnActivated),
                    (b) => { centeritem.Load(); },
                    wedgeitem.OnLayoutFinished
                    );

                wheelItemLookup.Add(hero.Def.ID, hero);
                wheelDetails.Add(details);
            }

            // Sort wheel item details by hero's Seat ID

            wheelDetails.Sort((GamepadSelectorWheelDetails a, GamepadSelectorWheelDetails b) => wheelItemLookup[a.ID].Def.SeatID.CompareTo(wheelItemLookup[b.ID].Def.SeatID));

            return wheelDetails;
        }

        /// <summary>
        /// Detaches each display before pooling it so a reused object is not still attached to the
        /// old wheel, and resets checkedRecruitHeros so gold gains can trigger refreshes again for
        /// the new build.
        /// </summary>
        protected override void Clear()
        {
            // Remove wheel items from UI

            foreach (GamepadSelectorWheelDetails wheelDetailsItem in wheelDetails)
            {
                wheelDetailsItem.CenterItem.RemoveFromParent();
                wheelDetailsItem.WheelItem.RemoveFromParent();

                // return wheel items to pool
                this.centerItemPool.ReturnObject(wheelDetailsItem.CenterItem);
                this.wedgeItemPool.ReturnObject(wheelDetailsItem.WheelItem);
            }

            wheelDetails.Clear();
            wheelItemLookup.Clear();

            checkedRecruitHeros.Clear();
        }

        // Callbacks

        protected void OnActivated(int id, GamepadButton button)
        {
            // Y cycles to the next owned hero at the same seat by def ID and wraps around:
            // selected 5 with others 3 and 8 picks 8; selected 8 with others 3 and 5 finds none
            // higher and picks 3.
            if (button == GamepadButton.Y)
            {
                Hero selectedHero = wheelItemLookup[id];
                List<Hero> seaterHeroes = new List<Hero>();

                // Is there another hero at the seat ?
                foreach (Hero h in this.controller.ActiveCampaignData.HeroHandler.HeroesBySeatID[selectedHero.Def.SeatID])
                {
                    if (h.Def.ID != selectedHero.Def.ID && h.Owned)
                    {
                        seaterHeroes.Add(h);
                    }
                }
                if (seaterHeroes.Count == 0)
                {
                    return;
                }

                // choose the next hero ID (after this selected hero) at this seat

                seaterHeroes.Sort( (Hero a, Hero b) => a.Def.ID.CompareTo(b.Def.ID));
                Hero nextHero = seaterHeroes.Find((Hero a) => a.Def.ID > selectedHero.Def.ID);
                if (nextHero == null)
                {
                    nextHero = seaterHeroes.First();
                }

                SwapSeatedHero(selectedHero, nextHero);
                // Rebuild on the next Update so the wheel shows the hero now in the seat.
                this.RequestRefresh();
                return;
            }
            if (activeSlot == null)
            {
                // this should never happen, very unexpected
                Debug.LogError("Error: No active slot set! No slot to swap into!");
                return;
            }
            // Any other button places the pressed hero into activeSlot.
            Hero currentHero = activeSlot.GetHero();
            Hero newHero = wheelItemLookup[id];

            // is this the already active hero? we deactivate the seat in this case.
            if (currentHero == newHero)
            {
                // Pressing the hero already in the slot removes it and closes the wheel.
                HeroRemover(activeSlot);
                GamepadManager.Instance.RemoveSelectorWheel();
                this.Active = false;
                return;
            }

            //do not swap assets if the slot is holding the last monster, otherwise it causes the monster to flip
            //Added assets come in at position 0 and the pack is pushed to later positions, which throws things off

            if (controller.Area.GetFrontMonster() != null && controller.Area.GetFrontMonster().EstimatePositionIn(.5f).x < activeSlot.SlotBasePosition.x)
            {
                return;
            }

            // this must only be a hero swapping into the slot, OK to proceed

            if (newHero.Level == 0)
            {
                // An unrecruited hero is bought at level 1 only if gold covers LevelCost and user
                // data allows the purchase; otherwise nothing changes and the wheel stays open.
                if (this.controller.ActiveCampaignData.Gold >= newHero.LevelCost && this.controller.UserData.HeroHandler.CanPurchaseHero(newHero.Def.ID))
                {
                    newHero.BulkLevelUp(1, true, false);
                    this.HeroRemover(newHero.Slot);
                }
                else
                {
                    return;
                }
            }

            // first: is the active slot already occupied ?

            int scenario = 0; // 0 - none, 1 - slot hero, 2 - new hero benched, 1+2 - both
            if (activeSlot.HasHero)
            {
                scenario++;
            }
            if (newHero.Benched)
            {
                scenario += 2;
            }

            switch (scenario)
            {
                // The new hero is fielded elsewhere, so its slot is found and swapped with
                // activeSlot; if no slot holds it, nothing moves but the wheel still closes.
                case 0: // new hero in a slot already, this is just a swap... just do it

                    for (int i = 0; i < this.controller.Formation.Slots.Count; i++)
                    {
                        FormationSlot slot = this.controller.Formation.Slots[i];
                        if (slot.HasHero && slot.GetHero() == newHero)
                        {

                            activeSlot.SwapIn(slot);
                            break;
                        }
                    }

                    break;

                case 1:

                    for (int i = 0; i < this.controller.Formation.Slots.Count; i++)
                    {
                        FormationSlot slot = this.controller.Formation.Slots[i];
                        if (slot.HasHero && slot.GetHero() == newHero)
                        {
                            activeSlot.SwapIn(slot);
                            break;
                        }
                    }

                    break;

                case 2:

                    activeSlot.Init(newHero);

                    break;

                case 3:

                    this.HeroRemover(activeSlot);
                    activeSlot.Init(newHero);

                    break;
                    
                default:
                    return;
            }

           
            // Remove the wheel

            GamepadManager.Instance.RemoveSelectorWheel();
            this.Active = false;
        }

        /// <summary>
        /// Rebuilds once per unrecruited hero whose LevelCost is below the gained amount.
        /// checkedRecruitHeros stops repeat refreshes until the next Clear.
        /// </summary>
        private void OnGoldGained(ActiveCampaignData e, double amount, bool gainedAtCurrentTime)
        {
            // Several heroes can request a refresh in one event, but isDirty collapses them into a
            // single Refresh.
            foreach (Hero hero in this.wheelItemLookup.Values)
            {
                if (hero.Level != 0 || this.checkedRecruitHeros.Contains(hero))
                {
                    continue;
                }

                if (hero.LevelCost < amount)
                {
                    this.checkedRecruitHeros.Add(hero);
                    this.RequestRefresh();
                }
            }
        }

        // Requests protect calling this in the same tick / update frame
        public void RequestRefresh()
        {
            this.isDirty = true;
        }

        public override void Update(float timeElapsed)
        {
            // The flag is cleared after Refresh, so later requests in the same frame wait for the
            // next Update.
            if (this.isDirty)
            {
                this.Refresh();
                this.isDirty = false;
            }
        }

        // Action Helpers

        private void SwapSeatedHero(Hero current, Hero swap)
        {
            // Set new/old heroes from UI states
            if (current.Benched)
            {
                current.InSeat = false;
                swap.InSeat = true;
            }

            if (!current.Benched)
            {
                // current.SlotID is used directly as an index into Formation.Slots.
                FormationSlot slot = this.controller.Formation.Slots[current.SlotID];
                // Do not swap locked slots
                if (slot.Locked)
                {
                    // A locked slot or a hero the rules force into play returns before any flags
                    // change or seat events fire.
                    return;
                }

                if (controller != null && controller.CurrentRules != null && controller.CurrentRules.ForceUseHeroes != null && controller.CurrentRules.ForceUseHeroes.Contains(current.Def.ID))
                {
                    return;
                }

                current.InSeat = false;
                swap.InSeat = true;

                // Remove hero and simulate dragging it off the slot
                slot.Init(null);

                current.HeroBeingBenched();

                // Put the new hero in
                if (swap.Level > 0)
                {
                    // A replacement with Level 0 is not placed, so the slot stays empty.
                    slot.Init(swap);

                    swap.SlotUpdated(slot);
                }

                // Update values and stuff

                controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);

            }

            controller.ActiveCampaignData.EventDispatcher.FireSeatChanged(current.Def.SeatID);
            controller.ActiveCampaignData.EventDispatcher.FireSeatSwapped(current.Def.SeatID);

        }

        private void HeroRemover(FormationSlot slot)
        {

            if (slot == null)
            {
                return;
            }

            // deactivate hero immediately (simulating dragging it off the screen)

            Vector2 posAIMToDrag = new Vector2(20, EngineSettings.ScreenHeight);

            if (slot.OnDragged != null)
            {
                slot.OnDragged(slot, posAIMToDrag, true);
            }
        }

        /// <summary>
        /// Returns the gamepad's current selection as a GamepadFormationSlot, or null when it is
        /// another element type.
        /// </summary>
        private GamepadFormationSlot ElementToFormationSlot(IGamepadElement element)
        {
            if (GamepadManager.Instance.SelectedElement == null) return null;
            return GamepadManager.Instance.SelectedElement as GamepadFormationSlot;
        }
    }
}
