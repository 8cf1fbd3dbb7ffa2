/*
 * Runs the console blessing screen: a selector in the left quarter picks a reset currency, and a
 * blessing display in the right three quarters shows and buys its upgrades. controlMode decides
 * which of the two gets gamepad focus and input, and RefreshOwner follows each change so the
 * gamepad manager re-reads the element lists. Purchases, resets and conversions each go through a
 * confirmation dialog, a Perform method and a completion callback that refreshes both displays.
 * ForceConvert starts the conversion flow on demand and blocks the panel's own buttons while
 * forceConverting is set.
 */
using CrusadersGame.User;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
    public class ConsoleModalBlessingPanel : ConsoleModalPanel
    {
        /// <summary>
        /// SelectingBlessing routes gamepad input to the selector; SelectingUpgrade routes it to
        /// the blessing display.
        /// </summary>
        private enum ControlMode
        {
            SelectingBlessing,
            SelectingUpgrade,
        }

        private ControlMode controlMode;

        private ConsoleBlessingSelectorDisplay selectorDisplay;
        private ConsoleBlessingDisplay blessingDisplay;
        private ResetCurrencyDef currencyDef;

        private int BaseWidth = 1728;
        private CrusadersGameController controller;
        /// <summary>
        /// Invoked from PerformConvert only while forceConverting is set, after the flag has been
        /// cleared.
        /// </summary>
        private System.Action onForceConvertComplete;
        private bool forceConverting;

        private Drawable seperatorLine = new Drawable("LineFadeVertical");

        private int width, height;

        public ConsoleModalBlessingPanel(System.Action onForceConvertComplete)
        {
            this.onForceConvertComplete = onForceConvertComplete;

            // The selector reports a choice through SetBlessing and a request to go into it
            // through EnterBlessing; the blessing display asks to leave through ExitBlessing.
            selectorDisplay = new ConsoleBlessingSelectorDisplay(SetBlessing, EnterBlessing);
            blessingDisplay = new ConsoleBlessingDisplay(ExitBlessing);
            addChild(selectorDisplay);
            addChild(blessingDisplay);
            addChild(seperatorLine);
            seperatorLine.NineRect = Drawable.DefaultNineRect;
        }

        public override bool Enterable { get { return true; } }

        public override void Init(CrusadersGameController controller)
        {
            this.controller = controller;
            // Each Init starts with focus back in the selector.
            controlMode = ControlMode.SelectingBlessing;
            ResetCurrencyDef currency = controller.UserData.ObjectiveHandler.ResetCurrency;
            List<ResetTierDef> resetTierDefs = (from tierDef in controller.UserData.ResetUpgradeHandler.ResetTierDefs where tierDef.ResetCurrencyId == currency.ID select tierDef).ToList<ResetTierDef>();
            selectorDisplay.Init(controller);
            selectorDisplay.BlessingSelected();
        }

        /// <summary>
        /// Re-initialises the blessing display for the chosen currency with this panel's reset,
        /// purchase and convert handlers. It then lays out again and refreshes gamepad focus,
        /// because the display's elements have changed.
        /// </summary>
        private void SetBlessing(ResetCurrencyDef currencyDef)
        {
            this.currencyDef = currencyDef;
            blessingDisplay.Init(controller, currencyDef, OnResetCurrency, OnPurchaseUpgrade, OnConvert);
            Layout();
            GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.Default);
        }

        /// <summary>
        /// Selects the currency, enters the blessing display if it allows that, and starts the
        /// display's conversion. forceConverting stays true until PerformConvert or
        /// ForceConvertComplete clears it.
        /// </summary>
        public void ForceConvert(ResetCurrencyDef currencyDef)
        {
            forceConverting = true;
            selectorDisplay.SelectBlessing(currencyDef);
            EnterBlessing();
            blessingDisplay.ForceConvert();
        }

        public void ForceConvertComplete()
        {
            forceConverting = false;
            blessingDisplay.ForceConvertComplete();
            ExitBlessing();
        }

        private void UpdateDisplay()
        {
            selectorDisplay.UpdateDisplay();
            blessingDisplay.UpdateDisplay();
        }

        /// <summary>
        /// Focus stays in the selector when the current blessing display cannot be entered.
        /// </summary>
        private void EnterBlessing()
        {
            if (!blessingDisplay.Enterable)
            {
                return;
            }

            controlMode = ControlMode.SelectingUpgrade;
            GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.Default);
        }

        private void ExitBlessing()
        {
            controlMode = ControlMode.SelectingBlessing;
            GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.Default);
        }

        private void Layout()
        {
            Layout(width, height);
        }

        public override void Layout(int width, int height)
        {
            this.width = width;
            this.height = height;
            float scale = width / (float)BaseWidth;

            // At width 1728 the scale is 1, so the selector gets 1728 / 4 - 40 = 392 pixels and
            // the blessing display gets 1296 pixels starting at X 432.
            int selectorWidth = (int)(width / 4f - 40 * scale);
            selectorDisplay.Layout(selectorWidth, height);
            blessingDisplay.Layout((int)(width * 0.75f), height);
            blessingDisplay.X = width / 4f;
            seperatorLine.Height = height;
            // Puts the separator midway across the gap between the selector's right edge and the
            // blessing display; with the selector at X 0 that is 392 + 40 / 2 = 412.
            seperatorLine.X = selectorDisplay.X + selectorWidth + (blessingDisplay.X - (selectorDisplay.X + selectorWidth)) / 2f;
        }

        public void Update(float timeElapsed)
        {
            blessingDisplay.Update(timeElapsed);
        }

        public void OnPurchaseUpgrade(ResetCurrencyDef currencyDef, ResetUpgradeDef upgradeDef)
        {
            double cost = upgradeDef.Cost.GetCurrentCost(upgradeDef.Progress);

            // Unaffordable or fully levelled upgrades are ignored without any message.
            if (cost > currencyDef.CurrentAmount || upgradeDef.Progress >= upgradeDef.Levels)
            {
                return;
            }

            // How strongly to confirm depends on the cost's share of the current amount. With 1000
            // on hand, a cost of 150 shows the strong warning with "15.00%", 50 shows the milder
            // one with the formatted cost, and 5 is bought at once.
            if (cost > currencyDef.CurrentAmount * 0.1f)
            {
                string percent = string.Format("{0:0.00}", (cost / currencyDef.CurrentAmount) * 100);
                GameDialogs.Instance.ShowResetUpgradeWarningMessage("Are you REALLY sure you want to spend " + percent + "% of your " + currencyDef.Name + "? (Be careful to balance how you spend favour on blessings. Blessings provides powerful bonuses, unspent favour greatly increases your gold find. Spending too much favour can greatly reduce your rate of progress.)", delegate (bool okay)
                {
                    if (okay)
                    {
                        PerformPurchaseUpgrade(currencyDef, upgradeDef);
                    }
                });
            }
            else if (cost > currencyDef.CurrentAmount * 0.01f)
            {
                GameDialogs.Instance.ShowResetUpgradeWarningMessage("Are you sure you want to spend " + UnityGameEngine.Utilities.Utils.FormatBigNumber(cost, true) + " " + currencyDef.Name + "? (Be careful to balance how you spend favour on blessings. Blessings provides powerful bonuses, unspent favour greatly increases your gold find. Spending too much favour can greatly reduce your rate of progress.)", delegate (bool okay)
                {
                    if (okay)
                    {
                        PerformPurchaseUpgrade(currencyDef, upgradeDef);
                    }
                });
            }
            else
            {
                PerformPurchaseUpgrade(currencyDef, upgradeDef);
            }
        }

        private bool processingPurchases;
        /// <summary>
        /// Changes the local values before the request so the display shows the purchase at once;
        /// the completion callback decrements Progress again if the request fails.
        /// </summary>
        private void PerformPurchaseUpgrade(ResetCurrencyDef currencyDef, ResetUpgradeDef upgradeDef)
        {
            // While processingPurchases is set, nothing is bought. The dialog's first button only
            // calls OnPurchaseUpgradeCompleted with success, which refreshes the display.
            if (processingPurchases)
            {
                GameDialogs.Instance.ShowPrettyMessageBox("Performing another purchase. Please try again.", "Try again", "Close", delegate (bool success)
                {
                    if (success)
                    {
                        OnPurchaseUpgradeCompleted(upgradeDef, success);
                    }
                }, null, false);
                return;
            }

            // Cost is recomputed from the current Progress, since a confirmation dialog may have
            // come between OnPurchaseUpgrade and this call.
            double cost = upgradeDef.Cost.GetCurrentCost(upgradeDef.Progress);
            currencyDef.CurrentAmount -= cost;
            currencyDef.AmountSpent += cost;
            upgradeDef.Progress++;
            UpdateDisplay();
            controller.UserData.ResetUpgradeHandler.PurchaseResetUpgrade(upgradeDef, OnPurchaseUpgradeCompleted);
        }

        private void OnPurchaseUpgradeCompleted(ResetUpgradeDef upgradeDef, bool success)
        {
            if (!success)
            {
                // Undoes the Progress increment made in PerformPurchaseUpgrade.
                upgradeDef.Progress--;
                DialogManager.Instance.ShowMessageBox("Could not process purchase", "Ok", "Close", null, null, null, false);
                return;
            }

            UpdateDisplay();
        }

        private void OnConvert(ResetCurrencyDef eventCurrency, ResetCurrencyDef permanentCurrency)
        {
            // The confirmation shows how much of the permanent currency the full conversion
            // yields, taken from GetConversionAmount.
            GameDialogs.Instance.ShowPrettyMessageBox("Are you sure you would like to convert all of your " + eventCurrency.Name + " to " + UnityGameEngine.Utilities.Utils.FormatBigNumber(eventCurrency.GetConversionAmount(permanentCurrency.ID), true) + " " + permanentCurrency.Name + "?", "Yes", "No", delegate (bool ok)
            {
                if (ok)
                {
                    PerformConvert(eventCurrency, permanentCurrency);
                }
            });
        }

        private void PerformConvert(ResetCurrencyDef eventCurrency, ResetCurrencyDef permanentCurrency)
        {
            CrusadersGame.User.UserData.Instance.ResetCurrencyHandler.ConvertResetCurrency(eventCurrency.ID, permanentCurrency.ID);
            // Effects are reapplied after the conversion, then SetBlessing re-initialises the
            // display for the event currency.
            controller.UserData.ObjectiveHandler.ReapplyEffects(controller);

            SetBlessing(eventCurrency);
            if (forceConverting)
            {
                forceConverting = false;
                onForceConvertComplete?.Invoke();
            }
            UpdateDisplay();
        }

        private void OnResetCurrency(ResetCurrencyDef currencyDef)
        {
            // Only permanent currencies can be reset; requests for others are dropped.
            if (!currencyDef.IsPermanent)
            {
                return;
            }

            GamepadManager.Instance.DeselectElement();

            string confirmMessage = "Are you sure you would like to reset all of your Blessings? You will be refunded " + UnityGameEngine.Utilities.Utils.FormatBigNumber(currencyDef.GetAmountFromReset(), false) + " " + currencyDef.Name + ".";
            GameDialogs.Instance.ShowPrettyMessageBox(confirmMessage, "Yep", "Nope", delegate (bool success)
            {
                if (success)
                {
                    PerformResetCurrency(currencyDef);
                }
            }, null, false);
        }

        private void PerformResetCurrency(ResetCurrencyDef currencyDef)
        {
            CrusadersGame.User.UserData.Instance.ResetUpgradeHandler.ResetResetUpgrades(currencyDef.ID, OnCurrencyResetCompleted);
        }

        /// <summary>
        /// Reapplies effects and refreshes only on success; a failure is only logged, and the
        /// displays keep their state.
        /// </summary>
        private void OnCurrencyResetCompleted(bool success, int currencyID)
        {
            if (success)
            {
                controller.UserData.ObjectiveHandler.ReapplyEffects(controller);
                UpdateDisplay();
            }
            else
            {
                Debug.LogWarning("Stuff went wrong while resetting reset upgrades.");
            }
        }

        // Gamepad
        private IGamepadElement[] noElements = new IGamepadElement[0];
        /// <summary>
        /// The element list depends on controlMode, which is why every mode change is followed by
        /// RefreshOwner.
        /// </summary>
        public override IGamepadElement[] GetAllGamepadElements()
        {
            switch (controlMode)
            {
                case ControlMode.SelectingBlessing:
                    return selectorDisplay.GetAllGamepadElements();
                case ControlMode.SelectingUpgrade:
                    return blessingDisplay.GetAllGamepadElements();
                default:
                    return noElements;
            }
        }

        public override IGamepadElement GetDefaultGamepadElement()
        {
            switch (controlMode)
            {
                case ControlMode.SelectingBlessing:
                    return selectorDisplay.GetDefaultGamepadElement();
                case ControlMode.SelectingUpgrade:
                    return blessingDisplay.GetDefaultGamepadElement();
                default:
                    return null;
            }
        }

        /// <summary>
        /// The child for the current mode gets each button first; only presses it leaves unhandled
        /// reach the panel's own bindings.
        /// </summary>
        public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            switch (controlMode)
            {
                case ControlMode.SelectingBlessing:
                    if (selectorDisplay.OnGamepadOwnerButton(button, mode))
                    {
                        return true;
                    }
                    break;
                case ControlMode.SelectingUpgrade:
                    if (blessingDisplay.OnGamepadOwnerButton(button, mode))
                    {
                        return true;
                    }
                    break;
            }

            // During a forced conversion every remaining press is consumed, so X and the bumpers
            // cannot reset or leave.
            if (forceConverting)
            {
                return true;
            }

            if (mode == GamepadButtonMode.Down)
            {
                switch (button)
                {
                    case GamepadButton.X:
                        OnResetCurrency(currencyDef);
                        return true;
                    // Bumpers return focus to the selector but return false, so the press still
                    // counts as unhandled for the panel's owner.
                    case GamepadButton.LeftBump:
                    case GamepadButton.RightBump:
                        ExitBlessing();
                        return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Axis input is only forwarded to the child for the current mode.
        /// </summary>
        public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            switch (controlMode)
            {
                case ControlMode.SelectingBlessing:
                    if (selectorDisplay.OnGamepadOwnerAxis(axis, mode, vector))
                    {
                        return true;
                    }
                    break;
                case ControlMode.SelectingUpgrade:
                    if (blessingDisplay.OnGamepadOwnerAxis(axis, mode, vector))
                    {
                        return true;
                    }
                    break;
            }
            return false;
        }
    }
}
