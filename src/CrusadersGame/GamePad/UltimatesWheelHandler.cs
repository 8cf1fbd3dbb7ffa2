/*
 * Builds the gamepad wheel of hero ultimates and queues an ultimate when its wedge is chosen.
 * GetWheelDetails recycles every pooled display through Clear. It then makes one wedge per owned
 * hero that is InSeat, tints and enables it from the hero's ultimate state and the current rules,
 * and sorts the wedges by seat. OnActivated queues a ready ultimate and remembers it in
 * queuedUltimates. Update ticks each live wedge, drops one remembered attack per call once it is
 * no longer queued, and rebuilds the wheel when isDirty has been set by either path or by a
 * wedge's RequestRefresh callback.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using static UnityGameEngine.GamePad.GamepadUtils;

namespace CrusadersGame.GamePad
{
    public class UltimatesWheelHandler : WheelHandler
    {
        private CrusadersGameController controller;
        private ObjectPool<UltimatesWheelWedgeDisplay> wedgeItemPool = new ObjectPool<UltimatesWheelWedgeDisplay>();
        private ObjectPool<UltimatesWheelCenterDisplay> centerItemPool = new ObjectPool<UltimatesWheelCenterDisplay>();
        /// <summary>
        /// Maps a hero's Def.ID, which is also the wedge ID, back to the hero. It is filled in
        /// GetWheelDetails and read by the sort and by OnActivated.
        /// </summary>
        private Dictionary<int, Hero> wheelItemLookup = new Dictionary<int, Hero>();
        private List<UltimatesWheelWedgeDisplay> activeWedges = new List<UltimatesWheelWedgeDisplay>();
        /// <summary>
        /// Holds the ultimates queued from this wheel, so Update can notice when each one leaves
        /// the queue and trigger a rebuild.
        /// </summary>
        private HashSet<AttackDef> queuedUltimates = new HashSet<AttackDef>();

        /// <summary>
        /// Set by RequestRefresh and consumed in Update, so several requests in one frame become a
        /// single Refresh.
        /// </summary>
        private bool isDirty;

        public UltimatesWheelHandler(CrusadersGameController controller)
        {
            this.controller = controller;
        }

        public override int WheelRadius => 275;
        public override int WheelThickness => 100;
        public override Color WheelWedgeTint => GamepadSelectorWheelColors.WedgeBase;

        protected override void Clear()
        {
            // Return items to the pool
            foreach (var details in wheelDetails)
            {
                details.CenterItem.RemoveFromParent();
                details.WheelItem.RemoveFromParent();
                centerItemPool.ReturnObject(details.CenterItem);
                wedgeItemPool.ReturnObject(details.WheelItem);
            }

            // Refresh the list
            activeWedges.Clear();
            wheelItemLookup.Clear();
            wheelDetails.Clear();
        }

        public override List<GamepadSelectorWheelDetails> GetWheelDetails()
        {
            Clear();
            foreach (Hero hero in controller.ActiveCampaignData.HeroHandler.Heroes)
            {
                // Heroes that are not owned or not InSeat get no wedge. A hero that is InSeat but
                // Benched still gets one, disabled and grey.
                if (!hero.Owned || !hero.InSeat)
                    continue;

                bool hasDef = hero.UltimateAttack != null;
                bool inSeat = !hero.Benched;
                bool allowUltimates = controller.CurrentRules != null && controller.CurrentRules.AllowUltimates;
                bool isRecharging = hasDef && !hero.UltimateAttack.Ready;
                bool isQueued = hasDef && hero.UltimateAttack.Queued;
                // A wedge is selectable only when the hero is not benched and the rules allow
                // ultimates. A hero without an ultimate is still enabled but tinted grey.
                bool isEnabled = inSeat && allowUltimates;

                UltimatesWheelCenterDisplay centerItem = centerItemPool.GetNextObject();
                centerItem.Init(hero, !isEnabled, WheelRadius - WheelThickness);
                UltimatesWheelWedgeDisplay wheelItem = wedgeItemPool.GetNextObject();
                wheelItem.Init(controller, hero, !isEnabled);
                wheelItem.RequestRefresh = RequestRefresh;
                activeWedges.Add(wheelItem);

                Color? wedgeTint;
                // Tints go in priority order. Grey is used when the rules forbid ultimates, the
                // hero has no ultimate, or the hero is benched; then yellow when queued, orange
                // while not Ready, and green otherwise.
                if (!allowUltimates || !hasDef || !inSeat)
                {
                    wedgeTint = GamepadSelectorWheelColors.Grey;
                }
                else if (isQueued)
                {
                    wedgeTint = GamepadSelectorWheelColors.Yellow;
                }
                else if (isRecharging)
                {
                    wedgeTint = GamepadSelectorWheelColors.Orange;
                }
                else if (inSeat)
                {
                    wedgeTint = GamepadSelectorWheelColors.Green;
                }
                else 
                {
                    wedgeTint = null;
                }
                GamepadSelectorWheelDetails details = new GamepadSelectorWheelDetails(centerItem, wheelItem, hero.Def.ID, 
                    isEnabled,
                    false,
                    wedgeTint);
                details.SetCallbacks(OnActivated,
                    null,
                    null);
                // Dictionary.Add throws on a repeated key, so hero Def.IDs must be unique among
                // the shown heroes. The lookup must hold every wedge ID before the sort below
                // reads it.
                wheelItemLookup.Add(hero.Def.ID, hero);
                wheelDetails.Add(details);
            }
            // For example, heroes in seats 3, 1 and 2 come out in the order 1, 2, 3, whatever
            // their order in Heroes.
            wheelDetails.Sort((a, b) => wheelItemLookup[a.ID].Def.SeatID.CompareTo(wheelItemLookup[b.ID].Def.SeatID));
            return wheelDetails;
        }

        protected void OnActivated(int id, GamepadButton button)
        {
            // Activation is ignored during a cinematic or when the rules forbid ultimates,
            // matching the disabled state set when the wheel was built.
            if(controller.GameScreen.UIController.CinematicPopup.CinematicShowing)
            {
                return;
            }

            if (controller.CurrentRules == null || !controller.CurrentRules.AllowUltimates)
            {
                return;
            }
            if (wheelItemLookup.ContainsKey(id))
            {
                AttackDef attack = wheelItemLookup[id].UltimateAttack;
                // Only a ready ultimate that is not yet queued gets queued, so pressing a wedge
                // twice does not queue it twice.
                if (attack != null && attack.Ready && !attack.Queued)
                {
                    attack.Queue();
                    RequestRefresh();
                    if(!queuedUltimates.Contains(attack))
                    {
                        queuedUltimates.Add(attack);
                    }
                }
            }
        }

        public void RequestRefresh()
        {
            isDirty = true;
        }

        public override void Update(float timeElapsed)
        {
            foreach (UltimatesWheelWedgeDisplay display in activeWedges)
            {
                display.Update(timeElapsed);
            }

            // Release items from the queue on the next build cycle
            AttackDef toRelease = null;
            // Only the first attack found out of the queue is released per call, because the set
            // cannot be changed while it is being enumerated. Two attacks that leave the queue
            // together are released over two Update calls, and each release requests a refresh.
            foreach(AttackDef item in queuedUltimates)
            {
                if (!item.Queued)
                {
                    toRelease = item;
                    RequestRefresh();
                    break;
                }

            }
            if (toRelease != null)
            {
                queuedUltimates.Remove(toRelease);
            }


            // The rebuild runs last so it reflects both the wedge updates and any release above.
            if (isDirty)
            {
                Refresh();
                isDirty = false;
            }
        }
    }
}
