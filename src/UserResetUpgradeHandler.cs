/*
 * Tracks the levels of reset upgrades and keeps the game effects they grant applied to the
 * controller. ReadData builds the tier list from the dataset's tier defines on the first read and
 * sets each upgrade's Progress from "reset_upgrade_levels". InitActive stores the controller and
 * applies effects for upgrades that have levels. ApplyNewEffect and the server response handlers
 * depend on that stored controller, so InitActive must run before them. Purchases and resets are
 * sent to the server, and their responses update currency amounts, progress and effects.
 * activeEffects maps each ResetEffect to the Effect now applied for it, so that effect can be
 * unapplied before it is replaced or on reset.
 */
using System;
using System.Collections.Generic;
using CrusadersGame;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Utilities;
using UnityGameEngine;

public class UserResetUpgradeHandler : UserDataHandler
{

    /// <summary>
    /// Set to CheckAndApplyNewEffect by default, so a successful purchase applies the upgrade's
    /// effects. Replacing it removes that step.
    /// </summary>
    public Action<ResetUpgradeDef> OnUpgradePurchased;
    public List<ResetTierDef> ResetTierDefs = new List<ResetTierDef>();

    private CrusadersGameController controller;
    /// <summary>
    /// Holds at most one live Effect per ResetEffect.
    /// </summary>
    private Dictionary<ResetUpgradeDef.ResetEffect, Effect> activeEffects = new Dictionary<ResetUpgradeDef.ResetEffect, Effect>();

    public UserResetUpgradeHandler(UserData parentUser) : base(parentUser)
    {
        OnUpgradePurchased = CheckAndApplyNewEffect;
    }

    public override void ReadData(Dictionary<string, object> data)
    {
        // When data is nested under "adventure_data", that inner dictionary is read instead.
        if (data.ContainsKey("adventure_data"))
        {
            data = SafeRead.DictStrObj(data, "adventure_data");
        }

        Dictionary<int, object> upgradeIDToLevel;
        if (data.ContainsKey("reset_upgrade_levels"))
        {
            upgradeIDToLevel = SafeRead.DictIntObj(data, "reset_upgrade_levels");
        }
        else
        {
            upgradeIDToLevel = new Dictionary<int, object>();
        }

        // The tier list is built from tierDefs[i].Copy() only on the first read. Later reads just
        // refresh levels.
        if (ResetTierDefs.Count == 0)
        {
            CreateCopyOfTierDefs();
        }
        SetTierLevelsFromUserData(upgradeIDToLevel);
    }

    private void CreateCopyOfTierDefs()
    {
        ResetTierDefs.Clear();
        List<ResetTierDef> tierDefs = CrusadersGameDataSet.Instance.ResetTierDefines;
        for (int i = 0; i < tierDefs.Count; i++)
        {
            ResetTierDefs.Add(tierDefs[i].Copy());
        }
    }

    private void SetTierLevelsFromUserData(Dictionary<int, object> upgradeIDToLevel)
    {
        for (int i = 0; i < ResetTierDefs.Count; i++)
        {
            ResetTierDef tier = ResetTierDefs[i];

            for (int j = 0; j < tier.UpgradeDefs.Count; j++)
            {
                ResetUpgradeDef upgrade = tier.UpgradeDefs[j];
                if (upgradeIDToLevel.ContainsKey(upgrade.ID))
                {
                    upgrade.Progress = SafeRead.Int(upgradeIDToLevel, upgrade.ID);
                }
                else
                {
                    // Upgrades missing from the data drop to 0, so levels from an earlier read do
                    // not linger.
                    upgrade.Progress = 0;
                }
            }
        }
    }

    /// <summary>
    /// Sums the purchased upgrades across every tier that uses the given currency.
    /// </summary>
    public int ResetUpgradesPurchased(int resetCurrencyId)
    {
        int purchased = 0;
        for (int i = 0; i < ResetTierDefs.Count; i++)
        {
            ResetTierDef tier = ResetTierDefs[i];
            if (tier.ResetCurrencyId == resetCurrencyId)
            {
                purchased += tier.GetAmountUpgradesPurchased();
            }
        }
        return purchased;
    }

    public override void InitActive(CrusadersGameController controller)
    {
        this.controller = controller;
        for (int i = 0; i < ResetTierDefs.Count; i++)
        {
            ResetTierDef tier = ResetTierDefs[i];
            for (int j = 0; j < tier.UpgradeDefs.Count; j++)
            {
                ResetUpgradeDef upgrade = tier.UpgradeDefs[j];
                upgrade.Init(controller);
                // CheckAndApplyNewEffect skips upgrades at Progress 0 and currency upgrades that
                // do not belong to the current campaign.
                CheckAndApplyNewEffect(upgrade);
            }
        }
    }

    public override void ResetActive(CrusadersGameController controller)
    {
        // With the default -1 argument, effects for every currency are removed.
        UnapplyEffects();
    }

    public void CheckAndApplyNewEffect(ResetUpgradeDef purchasedUpgrade)
    {
        // ForCurrency upgrades apply only when the current adventure's campaign uses the same
        // reset currency. Other upgrade types apply in any campaign.
        if (purchasedUpgrade.Type == ResetUpgradeDef.ResetUpgradeType.ForCurrency)
        {
            if (parentUser.ObjectiveHandler.CurrentAdventure == null || parentUser.ObjectiveHandler.CurrentAdventure.CampaignDef == null)
            {
                return; // The current campaign does not have a currency respec.
            }

            if (parentUser.ObjectiveHandler.CurrentAdventure.CampaignDef.ResetCurrencyID != purchasedUpgrade.ResetCurrencyID)
            {
                return; // This upgrade is not for the current camapign reset currency.
            }
        }

        if (purchasedUpgrade.Progress == 0)
        {
            return;
        }

        ApplyNewEffect(purchasedUpgrade);
    }

    public void ApplyNewEffect(ResetUpgradeDef purchasedUpgrade)
    {
        for (int i = 0; i < purchasedUpgrade.Effects.Count; i++)
        {
            ResetUpgradeDef.ResetEffect resetEffect = purchasedUpgrade.Effects[i];
            // An effect already applied for this ResetEffect is unapplied first, so raising a
            // level replaces the old effect rather than stacking a second one.
            if (activeEffects.ContainsKey(resetEffect))
            {
                activeEffects[resetEffect].UnApply();
                activeEffects.Remove(resetEffect);
            }

            Effect newEffect = new Effect(controller, resetEffect, resetEffect.EffectDef, controller.ActiveCampaignData);
            // The value scales linearly: PerLevel 2.5 at Progress 4 gives 10.
            double replaceValue = resetEffect.PerLevel * purchasedUpgrade.Progress;
            // "amount" goes through SetEffectAmount. Any other name is written into EffectData
            // under that name.
            if (resetEffect.ReplaceParamName == "amount")
            {
                newEffect.BaseEffectKey.SetEffectAmount(replaceValue);
            }
            else
            {
                newEffect.BaseEffectKey.EffectData[resetEffect.ReplaceParamName] = replaceValue;
            }
            newEffect.Name = purchasedUpgrade.Name;
            // The owner shown is the currency def's name followed by " Blessings".
            newEffect.OverrideOwnerName(CrusadersGameDataSet.Instance.GetResetCurrencyDefByID(purchasedUpgrade.ResetCurrencyID).Name + " Blessings");
            newEffect.CheckRequirementsAndApply();

            activeEffects.Add(resetEffect, newEffect);

            // The display refresh runs once per effect, inside the loop.
            parentUser.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default, false);
        }
    }

    // Remove all effects on the controller given out by user reset data.
    private void UnapplyEffects(int resetCurrencyId = -1)
    {
        // Keys are gathered first and removed after the loop, because removing from a Dictionary
        // while enumerating its Keys throws.
        List<ResetUpgradeDef.ResetEffect> removedEffects = new List<ResetUpgradeDef.ResetEffect>();
        foreach (ResetUpgradeDef.ResetEffect resetEffect in activeEffects.Keys)
        {
            if (resetCurrencyId == -1 || resetEffect.ParentUpgrade.ResetCurrencyID == resetCurrencyId)
            {
                activeEffects[resetEffect].UnApply();
                removedEffects.Add(resetEffect);
            }
        }

        for (int i = 0; i < removedEffects.Count; i++)
        {
            activeEffects.Remove(removedEffects[i]);
        }
    }

    public void PurchaseResetUpgrade(ResetUpgradeDef resetUpgradeDef, Action<ResetUpgradeDef, bool> onResponse)
    {
        // The result is handled later, when the server response reaches ResponseFromPurchase.
        ServerRequests.Instance.PurchaseResetUpgrade(
            resetUpgradeDef.ID,
            (Dictionary<string, object> response) =>
                {
                    ResponseFromPurchase(response, resetUpgradeDef, onResponse);
                }
        );
    }

    private void ResponseFromPurchase(Dictionary<string, object> response, ResetUpgradeDef upgradedDef, Action<ResetUpgradeDef, bool> onPurchaseResponse)
    {
        // Keys missing from the response leave these at false or 0.
        bool success = false, okay = false;
        double resetCurrency = 0;
        double resetAmountSpent = 0;

        if (response.ContainsKey("success"))
        {
            success = SafeRead.Bool(response, "success");
        }

        if (response.ContainsKey("okay"))
        {
            okay = SafeRead.Bool(response, "okay");
        }

        if (response.ContainsKey("reset_currency"))
        {
            resetCurrency = SafeRead.Double(response, "reset_currency");
        }

        if (response.ContainsKey("reset_currency_spent"))
        {
            resetAmountSpent = SafeRead.Double(response, "reset_currency_spent");
        }

        // The currency totals are taken from the response whether or not the purchase succeeded.
        ResetCurrencyDef resetCurrencyDef = UserData.Instance.ResetCurrencyHandler.GetResetCurrencyByID(upgradedDef.ResetCurrencyID);
        if (resetCurrencyDef != null)
        {
            resetCurrencyDef.CurrentAmount = resetCurrency;
            resetCurrencyDef.AmountSpent = resetAmountSpent;
        }

        // Both flags must be true for the purchase to count.
        if (okay && success)
        {
            // The caller's callback runs before OnUpgradePurchased applies the effects.
            onPurchaseResponse.Invoke(upgradedDef, true);

            if (OnUpgradePurchased != null)
            {
                OnUpgradePurchased.Invoke(upgradedDef);
            }

            UserData.Instance.EventDispatcher.FireResetUpgradePurchased();
        }
        else
        {
            onPurchaseResponse.Invoke(upgradedDef, false);
        }

        // Objective effects are reapplied after both outcomes.
        controller.UserData.ObjectiveHandler.ReapplyEffects(controller);
    }

    // Call this if you want to reset upgrades for a particular currency.
    public void ResetResetUpgrades(int resetCurrencyID, Action<bool, int> onResponseCallback)
    {
        // This currency's effects are removed before the server answers. ResponseFromReset puts
        // them back if the reset fails.
        UnapplyEffects(resetCurrencyID);

        ServerRequests.Instance.ResetResetUpgrade(resetCurrencyID, (Dictionary<string, object> response) =>
        {
            ResponseFromReset(response, resetCurrencyID, onResponseCallback);
        });
    }

    private void ResponseFromReset(Dictionary<string, object> response, int resetCurrencyID, Action<bool, int> OnResetResponse)
    {
        bool success = false, okay = false;

        // A rejected request calls back with null, which counts as a failed reset.
        if (response != null && response.ContainsKey("success"))
        {
            success = SafeRead.Bool(response, "success");
        }

        if (response != null && response.ContainsKey("okay"))
        {
            okay = SafeRead.Bool(response, "okay");
        }

        if (okay && success)
        {
            // On success, every upgrade in tiers for this currency returns to 0.
            for (int i = 0; i < ResetTierDefs.Count; i++)
            {
                if (ResetTierDefs[i].ResetCurrencyId == resetCurrencyID)
                {
                    for (int j = 0; j < ResetTierDefs[i].UpgradeDefs.Count; j++)
                    {
                        ResetTierDefs[i].UpgradeDefs[j].Progress = 0;
                    }
                }
            }

            ResetCurrencyDef resetCurrencyDef = UserData.Instance.ResetCurrencyHandler.GetResetCurrencyByID(resetCurrencyID);

            if (resetCurrencyDef != null)
            {
                // GetAmountFromReset is read while AmountSpent still holds its value from before
                // the reset.
                resetCurrencyDef.CurrentAmount += resetCurrencyDef.GetAmountFromReset();
                resetCurrencyDef.AmountSpent = 0;
            }
            else
            {
                Debug.LogWarning("Could not find currency for respecing");
            }

            UserData.Instance.EventDispatcher.FireResetUpgradesReset(resetCurrencyID);
        }
        else
        {
            // The reset did not happen, so the effects removed before the request are applied again.
            for (int i = 0; i < ResetTierDefs.Count; i++)
            {
                for (int j = 0; j < ResetTierDefs[i].UpgradeDefs.Count; j++)
                {
                    ResetUpgradeDef upgrade = ResetTierDefs[i].UpgradeDefs[j];
                    // This branch filters on each upgrade's own currency id, while the success
                    // branch filters on the tier's.
                    if (upgrade.ResetCurrencyID == resetCurrencyID)
                    {
                        CheckAndApplyNewEffect(upgrade);
                    }
                }
            }
        }

        // The callback is optional, and it receives the same okay-and-success result that decided
        // the branch.
        if (OnResetResponse != null)
        {
            OnResetResponse.Invoke(okay && success, resetCurrencyID);
        }
    }
}
