/*
 * Runs a server-side buff through a dialog flow: an optional hero selector, then a card-upgrade
 * dialog whose confirmation sends the buff request. The response hands its loot results to that
 * dialog and passes the remaining actions to user data. Instances are serialized through a static
 * current action and a static queue, so only one flow is shown at a time. Closing the upgrade
 * dialog starts the next queued instance, while cancelling drops every queued one. Per-run state
 * (controller, chosen hero id, dialog) lives on the instance between these callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CrusadersGame.Actions;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.CardUpgrade;
using CrusadersGame.Dialogs.HeroSelector;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Actions
{
    public class ServerSideBuffLootAction : GameAction
    {
        /// <summary>
        /// Settings for the optional hero-selection step; a null Filter lets every owned hero
        /// through.
        /// </summary>
        public struct ChooseHero
        {
            public string                   Desc;
            public Func<Hero, bool>         Filter; 
            public bool                     ShowLoot;
            public bool                     ShowSpecializations;
            public HeroSelectorItem.DisplayType HeroDisplay;
        }

        private int     buffId;

        /// <summary>
        /// Null skips hero selection and goes straight to the upgrade dialog.
        /// </summary>
        private ChooseHero?    chooseHero;

        private string                              title;
        private string                              upgradeDesc;
        private string                              confirmText;
        private CardUpgradeDialog.BGMode            bgMode;

        /// <summary>
        /// Instance whose dialog flow is in progress; null when none is running.
        /// </summary>
        static private ServerSideBuffLootAction currentAction = null;

        /// <summary>
        /// Instances that arrived while another flow was running, started in arrival order by
        /// DoNextAction.
        /// </summary>
        static private Queue<ServerSideBuffLootAction> queuedActions = new Queue<ServerSideBuffLootAction>();


        public ServerSideBuffLootAction(int buffId, ChooseHero? chooseHero, string title, string upgradeDesc, string confirmText, CardUpgradeDialog.BGMode bgMode)
        {
            this.buffId             = buffId;
            this.chooseHero         = chooseHero;
            this.title              = title;
            this.upgradeDesc        = upgradeDesc;
            this.confirmText        = confirmText;
            this.bgMode             = bgMode;
        }

        private CrusadersGameController     controller;

        /// <summary>
        /// Stays null unless a hero was picked, and is sent as it stands with the buff request.
        /// </summary>
        private int?                        heroId;
        private CardUpgradeDialog           upgradeDialog;



        /// <summary>
        /// Returns true whether the flow started now or was queued behind the current one.
        /// </summary>
        public bool Execute(CrusadersGameController controller)
        {
            this.controller = controller;
            if (currentAction == null)
            {
                currentAction = this;
                ExecuteInternal();
            }
            else
                queuedActions.Enqueue(this);
	        return true;
        }

        protected void ExecuteInternal()
        {
            // Reset so a hero chosen in an earlier run of this instance is not sent with this
            // request.
            heroId = null;
            if (chooseHero != null)
            {
                // Only owned heroes that pass the filter are offered, ordered by seat.
                var heroes = controller.UserData.HeroHandler.Heroes.Where(
                    h => h.Owned && (chooseHero.Value.Filter == null || chooseHero.Value.Filter(h))
                    ).OrderBy(h => h.Def.SeatID);

                GameDialogs.Instance.ShowHeroSelectorDialog(
                    controller,
                    chooseHero.Value.Desc,
                    heroes,
                    HeroSelected,
                    chooseHero.Value.HeroDisplay,
                    chooseHero.Value.ShowLoot,
                    chooseHero.Value.ShowSpecializations);
            }
            else
                ShowUpgradeDialog();
        }

        private void ShowUpgradeDialog()
        {
            // A hero is passed only in the Hero background mode and only once one was chosen;
            // otherwise null.
            upgradeDialog = GameDialogs.Instance.ShowCardUpgradeDailog(
                controller,
                title,
                upgradeDesc,
                confirmText,
                bgMode,
                bgMode == CardUpgradeDialog.BGMode.Hero && heroId != null ? controller.UserData.HeroHandler.GetHeroByID(heroId.Value) : null,
                UpgradeClosed);
            // Confirmation goes to Confirmed, while closing goes to UpgradeClosed, which advances
            // the queue.
            upgradeDialog.OnConfirm = Confirmed;
        }

        private void UpgradeClosed()
        {
            DoNextAction();
        }

        /// <summary>
        /// Hands the static current slot to the next queued instance, or frees it when the queue is
        /// empty.
        /// </summary>
        private void DoNextAction()
        {
            if (queuedActions.Count > 0)
            {
                currentAction = queuedActions.Dequeue();
                currentAction.ExecuteInternal();
            }
            else
                currentAction = null;
        }

        private void Confirmed(bool ok)
        {
            if (ok == true)
            {
                // Marks the dialog as waiting while the request is out; the response is handled in
                // BuffCallback.
                upgradeDialog.Waiting = true;
                ServerRequests.Instance.UseServerBuff(
                    buffId, heroId,
                    new UnityGameEngine.RequestResponse(BuffCallback));
            }
            else
                Cancel();
        }

        /// <summary>
        /// Declining, or picking no hero, abandons the flow and empties the whole queue, so the
        /// queued instances are dropped without running.
        /// </summary>
        private void Cancel()
        {
            upgradeDialog = null;
            currentAction = null;
            queuedActions.Clear();
        }

        private void HeroSelected(Hero hero)
        {
            if (hero != null)
            {
                heroId          = hero.Def.ID;
                // Fills the $hero placeholder with the chosen name by rewriting the field itself,
                // so a later replace finds no placeholder.
                upgradeDesc     = upgradeDesc.Replace("$hero",hero.Def.Name);
                ShowUpgradeDialog();
            }
            else
                Cancel();
        }

        /// <summary>
        /// Ignores the selection when no controller is given, leaving the flow pending.
        /// </summary>
        public void HeroSelected(CrusadersGameController controller, Hero hero)
        {
            if (controller != null)
            {
                this.controller = controller;
                HeroSelected(hero);
            }
        }

        private void BuffCallback(Dictionary<string, object> details)
        {
            if (details.ContainsKey("actions") == true)
            {
                var actions = SafeRead.ListDictStrObj(details, "actions");
                // Loot actions go to the dialog and are removed from the list; i-- offsets the
                // removal so the entry that shifts into slot i is still checked. For
                // [level_up_loot, other], i goes from 0 to -1 and back to 0, and "other" is kept.
                for(int i=0; i<actions.Count; i++)
                {
                    string actionTxt = null;
                    if (actions[i].ContainsKey("action") == true)
                        actionTxt = SafeRead.GetString(actions[i], "action");

                    if (actionTxt == "level_up_loot")
                    {
                        upgradeDialog.HandleLootAction(actions[i]);

                        actions.RemoveAt(i);
                        i--;
                    }

                    if (actionTxt == "gild_loot")
                    {
                        upgradeDialog.HandleLootAction(actions[i]);

                        actions.RemoveAt(i);
                        i--;
                    }
                }
                // Only the remaining non-loot actions are passed on to user data.
                details["actions"] = actions;
                controller.UserData.ReadActions(details);                
            }

            // The server's remaining count replaces the local inventory count for this buff.
            if (details.ContainsKey("buffs_remaining") == true)
                controller.UserData.BuffHandler.SetBuffInventoryCount(buffId, SafeRead.Int(details,"buffs_remaining"));
        }
    }
}
