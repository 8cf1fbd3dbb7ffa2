/*
 * Runs the multi-step change from the current area to another, with each step starting the next
 * through a callback or timer. The chain is TransitionTo, an end cinematic check, heroes leaving
 * (ContinueTransitionTo), then a wipe of duration 2. The wipe's midpoint swaps the area data
 * (WipeMidPoint), and its end, after a short delay, brings the heroes back
 * (TranstionToAreaContinue). A start cinematic check then leads to ActivateArea. Direction, target
 * level and the user-action flag are stored on the instance between these callbacks, and the
 * transitioning flag blocks a second transition until HeroTransitionOnComplete clears it. Static
 * transitions skip both hero runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.Formations;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class AreaTransitioner
    {
        public enum AreaTransitionDirection { Forward, Backward, Static}
        private CrusadersGameController gameController;
        /// <summary>
        /// One wipe effect instance is reused for every transition.
        /// </summary>
        private ScreenWipeEffect wipeEffect = new ScreenWipeEffect();
        private AreaLevel areaLevel;
        private AreaTransitionDirection direction;

        /// <summary>
        /// Stays set for the whole chain from TransitionTo until HeroTransitionOnComplete; Clear
        /// also resets it.
        /// </summary>
        private bool transistioning = false;
        public bool Transitioning { get { return transistioning; } }

        /// <summary>
        /// Becomes true only at the wipe midpoint, once the game controller has been switched to
        /// the new area.
        /// </summary>
        private bool reachedNewArea = false;
        public bool ReachedNewArea { get { return reachedNewArea; } }

        private bool isUserAction;
        public AreaTransitioner(CrusadersGameController gameController)
        {
            this.gameController = gameController;
        }

        /// <summary>
        /// Returns false and changes nothing while a transition is already running. Otherwise the
        /// current area is cleared and deactivated before the end cinematic check, and
        /// ContinueTransitionTo is passed as that check's callback, so the rest of the chain waits
        /// for it.
        /// </summary>
        public bool TransitionTo(AreaLevel areaLevel, AreaTransitionDirection direction, bool isUserAction)
        {
            if (transistioning)
                return false;

            this.isUserAction = isUserAction;

            transistioning = true;
            reachedNewArea = false;

            gameController.Area.Clear();
            gameController.Area.Deactivate();

            this.direction = direction;
            this.areaLevel = areaLevel;

            gameController.Area.CheckCinematic(Defs.CinematicDef.CinematicSequenceType.End, ContinueTransitionTo);

            return true;
        }

        public void ContinueTransitionTo()
        {
            // Static: there is no hero run; popups and the formation hover state are cleared and
            // the wipe starts at once.
            if(direction == AreaTransitionDirection.Static)
            {
                gameController.GameScreen.UIController.HideHeroSummaryPopUp();
                gameController.GameScreen.UIController.HideHeroFormationAbilityPopUp();
                gameController.Formation.ClearMouseOverSlot();
                HeroTransitionOffComplete();
                return;
            }
            // Forward sends heroes off to the right and Backward off to the left; the wipe begins
            // when the formation reports the run finished.
            FormationSlotRunHandler.TransitionDirection heroDirection = direction == AreaTransitionDirection.Forward ? FormationSlotRunHandler.TransitionDirection.OffToRight : FormationSlotRunHandler.TransitionDirection.OffToLeft;

            gameController.Formation.Transition(heroDirection, HeroTransitionOffComplete);
            UnityGameEngine.Utilities.SoundPlayer.Instance.PlaySound(48, 0.5f, true);
        }

        public void HeroTransitionOffComplete()
        {
            // The wipe lasts 2 and the midpoint timer fires after half of that, so the area swap
            // happens at 1 and WipeComplete runs at the end.
            float duration = 2;
            wipeEffect.Execute(gameController.GameScreen.UILayer, duration, WipeComplete);
            SimpleTimer wipeMidPointTimer = new SimpleTimer(duration / 2, WipeMidPoint);

            // Health is restored on the formation and then on every hero; the debug check between
            // the two calls looks for heroes still below half health.
            gameController.Formation.RestoreHeroHealth();
            DebugHealthInfo("HeroTransitionOffComplete() pre RestoreHealth()");
            gameController.ActiveCampaignData.HeroHandler.Heroes.ForEach((h) => h.RestoreHealth());
            DebugHealthInfo("HeroTransitionOffComplete()");

            gameController.ActiveCampaignData.EventDispatcher.FireHeroTransitionOffComplete();
        }
        

        public void WipeMidPoint()
        {
            if(gameController.ActiveCampaignData.AdventureDef == null)
            {
                //user went elsewhere before the delayed callback was triggered
                return;
            }

            gameController.ActiveCampaignData.CurrentAreaLevel = areaLevel.Level;
            gameController.ActiveCampaignData.CurrentArea = areaLevel;

            gameController.SetNewArea(areaLevel, isUserAction);

            reachedNewArea = true;
        }

        public void WipeComplete()
        {
            // Heroes start running back on 0.1 after the wipe ends.
            SimpleTimer transitionHeroesDelay = new SimpleTimer(0.1f, TranstionToAreaContinue);

            DebugHealthInfo("WipeComplete()");
        }

        public void TranstionToAreaContinue()
        {
            if(direction == AreaTransitionDirection.Static)
            {
                gameController.Formation.SlotTransitionsDone();
                HeroTransitionOnComplete();
                return;
            }
            // Forward brings heroes on from the right and Backward from the left.
            FormationSlotRunHandler.TransitionDirection heroDirection = direction == AreaTransitionDirection.Forward ? FormationSlotRunHandler.TransitionDirection.OnFromRight : FormationSlotRunHandler.TransitionDirection.OnFromLeft;
            gameController.Formation.Transition(heroDirection, HeroTransitionOnComplete);
        }

        public void HeroTransitionOnComplete()
        {
            // Cleared before the follow-up work, so any TransitionTo call made from here on is
            // accepted.
            transistioning = false;
            DebugHealthInfo("HeroTransitionOnComplete()");
            // With auto progress on and the target not the highest available level, the game moves
            // on to that highest level instead of activating this one; otherwise the start
            // cinematic check runs and ActivateArea follows it.
            if (User.UserOptions.AutoProgress && areaLevel.Level != gameController.ActiveCampaignData.HighestAvailableAreaLevel)
            {
                //User progressed to the current area level; subsequent levels may have become available
                gameController.SetActiveAreaByID(gameController.ActiveCampaignData.HighestAvailableAreaLevel, true);
            }
            else
            {
                gameController.Area.CheckCinematic(Defs.CinematicDef.CinematicSequenceType.Start, ActivateArea);
            }
        }

        /// <summary>
        /// Builds a report only when at least two formation slots hold a hero of type Hero whose
        /// health is below half of a positive max. For example, 40/100 and 30/100 trigger it, while
        /// a single low hero does not. The report lists every hero slot and is logged and sent to
        /// the server only when the user's DebugHeroHealth flag is set. Any exception while
        /// building it becomes the report instead.
        /// </summary>
        private void DebugHealthInfo(string note)
        {
            string error = null;

            try
            {
                int mistakes = 0;

                for (int i = 0; i < gameController.Formation.Slots.Count; ++i)
                {
                    FormationSlot slot = gameController.Formation.Slots[i];

                    if (slot.HasHero && slot.GetHero().Type == Hero.HeroType.Hero && slot.GetHero().MaxHealth > 0 && slot.GetHero().Health < (slot.GetHero().MaxHealth * .5))
                    {
                        ++mistakes;

                        // The error == null check makes the listing get written once, at the
                        // second low-health hero.
                        if (mistakes > 1 && error == null)
                        {
                            error = "RestoreHeroHealth() failed at " + note + "\n";
                            error += "Adventure: " + gameController.ActiveCampaignData.CurrentObjective.ID + "\n";
                            error += "Area: " + gameController.ActiveCampaignData.CurrentAreaLevel;
                            for (int j = 0; j < gameController.Formation.Slots.Count; ++j)
                            {
                                FormationSlot showSlot = gameController.Formation.Slots[j];

                                if (showSlot.HasHero && showSlot.GetHero().Type == Hero.HeroType.Hero)
                                {
                                    error += "\n  Slot " + j + " has hero " + showSlot.HeroDef.Name + "(" + showSlot.GetHero().Level + ")  with health (" + Utils.FormatBigNumber(showSlot.GetHero().Health, false) + "/" + Utils.FormatBigNumber(showSlot.GetHero().MaxHealth, false) + "), and upgrades [" + string.Join(",", new List<int>(showSlot.GetHero().PurchasedUpgradeIDs).Select((id) => id.ToString()).ToArray()) + "]";
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                error = "Exception while trying to output debug info for RestoreHeroHealth() failure:\n" + e.ToString();
            }

            if (error != null && CrusadersGame.User.UserData.Instance.DebugHeroHealth)
            {
                UnityEngine.Debug.LogError("(" + CrusadersGame.GameSettings.Instance.InstanceID + ")   " + error);
                CrusadersGame.ServerRequests.Instance.ReportException("(" + CrusadersGame.GameSettings.Instance.InstanceID + ")   " + error);
            }
        }

        public void ActivateArea()
        {
            // Activates the area, shows the hero UI displays and forces a save of user data before
            // any quest dialog appears.
            gameController.Area.Activate();
            gameController.Formation.ShowHeroUIDisplays();

            gameController.ActiveCampaignData.UserData.ForceSave(null);


            Defs.QuestDef def = gameController.Area.AreaLevel.AreaDef.QuestDef;
            // The quest dialog is shown only when the quest has NPC text.
            if (def.NPCText != System.String.Empty)
            {
                gameController.GameScreen.UIController.ShowQuestDialogPopUp(def);
            }
        }

        /// <summary>
        /// Resets the flags only; the stored direction and target level are kept until the next
        /// TransitionTo.
        /// </summary>
        public void Clear()
        {
            transistioning = false;
            reachedNewArea = false;
            isUserAction = false;
        }
    }
}
