/*
 * Runs the soft reset that completes an adventure. It snapshots the reset's stats into a ResetInfo
 * and confirms through a warning dialog. It then force-saves, asks the server to reset, rebuilds
 * local campaign state, and shows the reset screen followed by the campaign map. The steps are
 * chained by callbacks: StartReset, ForceSave, ResetSaveComplete, ResetWorld, ResetDone,
 * DisplaySoftResetDialog, SoftResetDialogComplete, then NewObjectiveSelected. The resetting flag
 * blocks a second start from StartReset until NewObjectiveSelected clears it. The currentReset and
 * resetDetailsData fields carry data between the steps.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.BlessingsStore;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Core;
using Corale.Colore.Razer;
using CrusadersGame.Defs;
using UnityGameEngine;

namespace CrusadersGame.User
{
    public class UserResetHandler : UserDataHandler
    {
        private bool resetting;
        private CrusadersGameController controller;
        /// <summary>
        /// Holds the server's reset response. It is kept until the next reset so the last
        /// objective's completion and rewards can be queried.
        /// </summary>
        private ResetDetailsData resetDetailsData;
        private bool resetSaveDone;
        /// <summary>
        /// Counts failed reset saves. The first failure offers a retry and later failures offer
        /// support.
        /// </summary>
        private int tries;

        /// <summary>
        /// Produces the white flash played before the reset screen appears.
        /// </summary>
        private FlashScreenToColor flasher = new FlashScreenToColor();

        public UserResetHandler(UserData parentUser) : base(parentUser)
        {
        }
        
        public bool Resetting { get { return resetting; } }

        public override void ReadData(Dictionary<string, object> details)
        {
        }

        public override void InitActive(CrusadersGameController controller)
        {
            this.controller = controller;
        }

        public override void ResetActive(CrusadersGameController controller)
        {
        }

        public double CalculateResetCurrency()
        {
            // Floors the earned amount, for example 12.7 becomes 12.
            return Math.Floor(parentUser.ObjectiveHandler.ResetCurrencyEarnedThisReset());
        }

        public class ResetInfo
        {
            public double GoldEarned;
            public double ResetCurrency;
            public double ResetCurrencyPercentBonus;

            /// <summary>
            /// Rounds the bonus up, for example 10 with 0.05 gives 0.5, which becomes 1, and 12
            /// with 0.25 gives 3.
            /// </summary>
            public double ResetCurrencyAmountBonus { get { return Math.Ceiling(ResetCurrency * ResetCurrencyPercentBonus); } }

            public AdventureDef AdventureBeforeReset;

            public bool BonusAdWatched;

            public double TimeSinceReset;
            public int MonstersKilled;
            public int BossesKilled;
            public int DistractionsClicked;
            public int SilverChestsFound;
            public int GoldChestsFound;
            public int GemsEarned;
            public double DamageDealt;
            public double DamageTaken;
            public double DamageHealed;
        }

        private ResetInfo currentReset;

        public void ShowSoftResetWarningDialog()
        {
            if (!resetting)
            {
                currentReset = GenerateCurrentResetInfo();               
                // StartReset receives the dialog's confirmation. The last argument tells the
                // dialog whether the current rules force a reset area.
                GameDialogs.Instance.ShowSoftResetWarningBox(currentReset, StartReset, parentUser.ActiveCampaignData.CurrentRules.ForceResetArea != null);
            }
        }

        public void GenerateAndAssignCurrentResetInfo()
        {
            currentReset = GenerateCurrentResetInfo();
        }

        public ResetInfo GenerateCurrentResetInfo()
        {
            return new ResetInfo()
            {
                GoldEarned = parentUser.StatHandler.GoldGained,
                ResetCurrency = CalculateResetCurrency(),
                ResetCurrencyPercentBonus = parentUser.ActiveCampaignData.CalculateBonusIdolPercent(),
                AdventureBeforeReset = parentUser.ObjectiveHandler.CurrentAdventure,
                TimeSinceReset = parentUser.StatHandler.SecondsSinceReset,
                MonstersKilled = parentUser.StatHandler.ThisResetMonsterKills,
                BossesKilled = parentUser.StatHandler.ThisResetBossKills,
                DistractionsClicked = parentUser.StatHandler.ThisResetDistractionsClicked,
                SilverChestsFound = parentUser.StatHandler.ThisResetSilverChestsFound,
                GoldChestsFound = parentUser.StatHandler.ThisResetGoldChestsFound,
                GemsEarned = parentUser.StatHandler.ThisResetGemsEarned,
                DamageDealt = parentUser.StatHandler.ThisResetDamageDealt,
                DamageTaken = parentUser.StatHandler.ThisResetDamageTaken,
                DamageHealed = parentUser.StatHandler.ThisResetDamageHealed
            };
        }

        public bool WasLastResetObjectiveComplete()
        {
            return resetDetailsData != null && resetDetailsData.ObjectiveCompleted;
        }

        public List<AdventureRewardData> GetLastResetObjectiveRewards()
        {
            return WasLastResetObjectiveComplete() ? resetDetailsData.Rewards : new List<AdventureRewardData>();
        }
        
        /// <summary>
        /// Ends the reset cycle: clears the flag and save state, swaps the snapshot for an empty
        /// ResetInfo, and reloads the game.
        /// </summary>
        public void NewObjectiveSelected()
        {
            resetting = false;
            resetSaveDone = false;
            currentReset = new ResetInfo();
            parentUser.GameRef.ResetLocalNotificationTimer();
            parentUser.GameRef.ClearAndReload();
        }

        public void StartReset(bool resetConfirmed)
        {
            if (!resetting && resetConfirmed)
            {
                // Hotkeys are disabled and auto-progress forced on before saving. Setting
                // resetting afterwards makes a second confirmation while the save is pending do
                // nothing.
                controller.HotkeyManager.Enabled = false;
                UserOptions.AutoProgress = true;
                parentUser.EventDispatcher.FireGameReset();
                parentUser.ForceSave(ResetSaveComplete);
                resetting = true;
            }
        }
        

        private void ResetSaveComplete(bool saveSuccess)
        {
            if (saveSuccess)
            {
                resetSaveDone = true;
                ResetWorld();
            }
            else if (++tries < 2)
            {
                GameDialogs.Instance.ShowPrettyMessageBox("We are currently unable to save your progress in order to Complete the Adventure. Check your internet connection and Try Again.", "Retry", string.Empty, RetrySaveForReset);
            }
            else
            {
                GameDialogs.Instance.ShowPrettyMessageBox("Unable to reach the server to save your progress. Please check your internet, reload the game and try again. If the problem persists you may open a support ticket.", "Open Support", string.Empty, GoToHelp);
            }
        }

        private void RetrySaveForReset(bool success)
        {
            // The dialog's bool is ignored, so Retry always saves again, with the same completion
            // handler.
            resetting = false;
            parentUser.ForceSave(ResetSaveComplete);
            resetting = true;
        }
        
        private void GoToHelp(bool obj)
        {
            controller.Game.OpenSupportURL();
            GameDialogs.Instance.ShowPrettyMessageBox("We are unable to save your progres in order to Complete the Adventure.  Please enter a support ticket to help us resolve your issue.", string.Empty, string.Empty);
        }

        private void ResetWorld()
        {
            // The bonus-ad flag comes from the snapshot taken when the warning dialog opened.
            ServerRequests.Instance.SoftReset(ResetDone, parentUser.StatHandler.Resets, currentReset.BonusAdWatched);
        }
        
        private void ResetDone(Dictionary<string, object> data)
        {
            // On a null response, an error is shown and no local state is touched.
            if (data == null)
            {
                GameDialogs.Instance.ShowPrettyMessageBox("Error: Reset failed!", string.Empty, "OK");
                return;
            }
            int rewardAmount = 0;
            resetDetailsData = new ResetDetailsData(data);
            // The snapshot is rebuilt from the stats still present before clearing. Its currency
            // is then replaced by the server's amount.
            currentReset = GenerateCurrentResetInfo();
            currentReset.ResetCurrency = resetDetailsData.ResetCurrencyAmount;
            if (resetDetailsData.ObjectiveCompleted)
            {
                foreach (AdventureRewardData reward in resetDetailsData.Rewards)
                {
                    // Only red ruby rewards add to the balance; every other type adds zero.
                    rewardAmount = reward.Type == AdventureRewardData.RewardType.RedRubies ? reward.Amount : 0;
                    parentUser.RedRubies += rewardAmount;
                }
                AdventureDef completedAdventure = parentUser.ObjectiveHandler.CurrentAdventure;
                if (completedAdventure != null)
                {
                    string key = completedAdventure.GetAchievementKey();
                    
                }
            }
            // The campaign is reset and the game controller cleared before the server's actions
            // are read. The campaign event dispatcher is made inactive while they are applied.
            ActiveCampaignData existingData = UserData.Instance.ActiveCampaignData;
            existingData.ResetActive();
            parentUser.GameRef.GetGameScreen().gameController.Clear();
          
            existingData.EventDispatcher.Active = false;          
            parentUser.ReadActions(data);
            // Cleared only after the actions are read. The snapshot's AdventureBeforeReset still
            // holds the old adventure, which SoftResetDialogComplete relies on.
            parentUser.ObjectiveHandler.CurrentAdventure = null;            
            DisplaySoftResetDialog();
        }

        public string GetIdolsBonusString()
        {
            return GetIdolsBonusString(parentUser.ActiveCampaignData.CalculateBonusIdolPercent());
        }

        /// <summary>
        /// The fraction becomes a floored percent in $(num), for example 0.257 gives 25. Zero or a
        /// negative value gives an empty string.
        /// </summary>
        public static string GetIdolsBonusString(double idolPercentBonus)
        {
            if (idolPercentBonus > 0)
            {
                return CrusadersGameDataSet.Instance.GetTextDefineByKey("idol_bonus_text").Replace("$(num)", Math.Floor(idolPercentBonus * 100) + string.Empty);
            }
            return string.Empty;
        }

        public ResetInfo CurrentResetInfo { get { return currentReset; } }

        private void DisplaySoftResetDialog()
        {
            GameDialogs.Instance.HideSoftResetWarningBox();
            // The reset screen opens only in the flash's completion callback, once the flash
            // finishes.
            flasher.Go(UnityGameEngine.Display.Drawable.Root, 0.3f, 0.5f, 1, Color.white, () =>
            {
                parentUser.GameRef.ShowResetScreen(currentReset, SoftResetDialogComplete);
            });
        }

        private void SoftResetDialogComplete()
        {
            controller.ActiveCampaignData.EventDispatcher.FireResetScreenClosed();

            // The server amount is credited to the previous adventure's campaign currency only
            // after the reset screen closes. It is then zeroed so a second pass adds nothing.
            currentReset.AdventureBeforeReset.CampaignDef.ResetCurrency.CurrentAmount += resetDetailsData.ResetCurrencyAmount;
            resetDetailsData.ResetCurrencyAmount = 0;

            // Choosing an objective on the map calls NewObjectiveSelected, which finishes the
            // cycle.
            GameDialogs.Instance.ShowCampaignMapDialog(controller, parentUser.ObjectiveHandler, NewObjectiveSelected, false);
            if (GameSettings.IsTwitchPlays)
            {
                controller.Game.TwitchPlaysHandler.StartCamapaignVote();
            }
        }

        private void AbandonObjectivePicked(bool ok)
        {
            if (ok)
            {
                NewObjectiveSelected();
            }
        }
    }
}
