/*
 * Holds the user's reset currencies, built from shared dataset definitions combined with per-user
 * data, and converts one currency into another. A conversion is applied locally at once and then
 * confirmed by the server. A rejected request is rolled back, while a differing server total is
 * adopted as the balance. InitActive and Update look for currencies that are forced or past their
 * conversion deadline, are not the active campaign's currency, and have a balance; for each match
 * they open the blessings dialog. Once a dialog has been shown from either path, doneOnce stops
 * Update from checking again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.BlessingsStore;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;

public class UserResetCurrencyHandler : UserDataHandler
{
    public List<ResetCurrencyDef> ResetCurrencyDefs = new List<ResetCurrencyDef>();
    /// <summary>
    /// Raw per-user entries, kept so GetResetCurrencyByID can fill definitions that were not added
    /// to the list.
    /// </summary>
    private List<Dictionary<string, object>> currencies;
    public UserResetCurrencyHandler(UserData parentUser)
    {
        this.parentUser = parentUser;
    }

    public override void ReadData(Dictionary<string, System.Object> data)
    {
        base.ReadData(data);
        // Each read replaces the list rather than adding to it.
        ResetCurrencyDefs.Clear();
        currencies = SafeRead.ListDictStrObj(data, "reset_currencies");
        foreach (Dictionary<string, object> currency in currencies)
        {
            int id = SafeRead.Int(currency, "currency_id");
            ResetCurrencyDef def = CrusadersGameDataSet.Instance.GetResetCurrencyDefByID(id);
            // IDs unknown to the dataset are skipped, though their raw entries remain in
            // currencies.
            if (def != null)
            {
                def.Copy();
                def.ReadUserData(currency);
                ResetCurrencyDefs.Add(def);
            }
        }
    }

    #region Init
    
    public override void InitActive(CrusadersGameController controller)
    {
        foreach (ResetCurrencyDef def in ResetCurrencyDefs)
        {
            // && binds tighter than ||. The test is therefore (a nonzero multiplier with zero time
            // left, or ForceConvert), plus not the campaign's own currency and a positive amount.
            // This loop has no break, so each matching currency gets a dialog call.
            if ((def.GetConversionMultiplier() != 0 && def.GetTimeUntilForceConvert() == 0 || def.ForceConvert) && controller.ActiveCampaignData.AdventureDef.CampaignDef.ResetCurrencyID != def.ID && def.CurrentAmount > 0)
            {
                GameDialogs.Instance.ShowBlessingsDialog(controller, true, def);
                doneOnce = true;
            }
        }
    }
    #endregion

    private bool doneOnce;
    public override void Update(float timeElapsed, bool isPaused)
    {
        // Update waits until an active campaign with a controller exists.
        if (doneOnce)
        {
            return;
        }
        if (parentUser.ActiveCampaignData == null)
        {
            return;
        }
        CrusadersGameController controller = parentUser.ActiveCampaignData.GameController;
        if (controller == null)
        {
            return;
        }
        
        foreach (ResetCurrencyDef def in ResetCurrencyDefs)
        {
            if ((def.GetConversionMultiplier() != 0 && def.GetTimeUntilForceConvert() == 0 || def.ForceConvert) && controller.ActiveCampaignData.AdventureDef.CampaignDef.ResetCurrencyID != def.ID && def.CurrentAmount > 0)
            {
                // Any open blessings store is hidden before the forced dialog opens.
                List<BlessingsStoreDialog> blessingshops = DialogManager.Instance.ActiveDialogs.OfType<BlessingsStoreDialog>().ToList();
                if (blessingshops.Any())
                {
                    blessingshops.ForEach(d => d.Hide(true));
                }

                GameDialogs.Instance.ShowBlessingsDialog(controller, true, def);
                doneOnce = true;
                break;
            }
        }
    }

    public ResetCurrencyDef GetResetCurrencyByID(int id)
    {
        // Misses fall back to the dataset definition, filled from the raw entries with the same
        // ID. That fallback is not added to ResetCurrencyDefs, and the method returns null for an
        // unknown ID.
        ResetCurrencyDef def = ResetCurrencyDefs.FirstOrDefault(d => d.ID == id);
        if (def == null)
        {
            def = CrusadersGameDataSet.Instance.GetResetCurrencyDefByID(id);
            if (def != null)
            {
                currencies.ForEach(curr =>
                {
                    if (SafeRead.Int(curr, "currency_id") == id)
                    {
                        def.ReadUserData(curr);
                    }
                });
            }
        }
        return def;
    }

    public void ConvertResetCurrency(int convertedID, int targetID)
    {
        ResetCurrencyDef convertedCurrency = GetResetCurrencyByID(convertedID);
        ResetCurrencyDef targetCurrency = GetResetCurrencyByID(targetID);
        // Both amounts are captured before any balance changes, so the rollback can reverse them
        // exactly.
        double amountTargetIsGetting = convertedCurrency.GetConversionAmount(targetCurrency.ID);
        double amountConverted = convertedCurrency.CurrentAmount;

        // Optimistic update, for example target 100 receiving 25 becomes 125. The source is zeroed
        // and its AmountSpent grows by its old balance.
        targetCurrency.AmountEarned += amountTargetIsGetting;
        targetCurrency.CurrentAmount += amountTargetIsGetting;
        convertedCurrency.AmountSpent += convertedCurrency.CurrentAmount;
        convertedCurrency.CurrentAmount = 0;
        // The conversion time is stored as seconds since the Unix epoch in UTC.
        convertedCurrency.AddConvertData((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds, targetID, amountConverted, amountTargetIsGetting);

        ServerRequests.Instance.ConvertResetCurrency(convertedID, targetID, (response) =>
        {
            OnConversionFinished(response, targetCurrency, convertedCurrency, amountTargetIsGetting, amountConverted);
        });
    }

    private void OnConversionFinished(Dictionary<string, object> response, ResetCurrencyDef targetDef, ResetCurrencyDef convertedDef, double amountTargetIsGetting, double amountConverted)
    {
        // A rejected request calls back with null.
        if (response != null && response.ContainsKey("okay") && SafeRead.Bool(response, "okay"))
        {
            if (response.ContainsKey("reset_currency"))
            {
                double resetCurrency = SafeRead.Double(response, "reset_currency");
                // The server total must equal the local balance after the optimistic add. For
                // example, 100 plus 25 locally must come back as 125. Otherwise the server's total
                // is kept, as the server did convert, and the conversion event is not fired.
                if (targetDef == null || targetDef.CurrentAmount != resetCurrency)
                {
                    if (targetDef != null)
                    {
                        targetDef.CurrentAmount = resetCurrency;
                    }
                    HandleError();
                }
                else
                {
                    UserData.Instance.EventDispatcher.FireResetCurrencyConverted(convertedDef.ID, targetDef.ID, amountConverted, amountTargetIsGetting);
                }
            }
            else
            {
                HandleError();
            }
        }
        else
        {
            // A rejected or failed request restores both balances before the error is reported.
            RollBackConversion(targetDef, convertedDef, amountTargetIsGetting, amountConverted);
            HandleError();
        }
    }

    private void RollBackConversion(ResetCurrencyDef targetDef, ResetCurrencyDef convertedDef, double amountTargetIsGetting, double amountConverted)
    {
        // The target may be null here; the converted definition is used without a check.
        if (targetDef != null)
        {
            targetDef.AmountEarned -= amountTargetIsGetting;
            targetDef.CurrentAmount -= amountTargetIsGetting;
        }
        convertedDef.AmountSpent -= amountConverted;
        convertedDef.CurrentAmount += amountConverted;
    }

    private void HandleError()
    {
        // Errors are only logged; nothing is shown to the user.
        Debug.Log("There was an error!");
    }
}
