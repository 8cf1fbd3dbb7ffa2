/*
 * Shows the result of a conversion by reusing the convert panel. The constructor removes its deity
 * prompt, convert buttons and note. Init fills in the source and target currency icons and the
 * amount earned by the most recent conversion, then lays out again at the last size.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.BlessingsStore.Convert
{
    public class BlessingConvertedPanel : BlessingConvertPanel
    {
        public BlessingConvertedPanel()
        {
            youWillReceiveText.SetText("You Received", UIConstants.TiamatFont.Tiamat22, "center", 1);
            selectDeityText.RemoveFromParent();
            convertButton.RemoveFromParent();
            note.RemoveFromParent();
            if (GameSettings.IsConsole)
            {
                consoleConvertButton.RemoveFromParent();
            }
        }

        public void Init(ResetCurrencyDef from, ResetCurrencyDef to, ResetCurrencyDef.ConvertData mostRecentConvert)
        {
            fromCurrencyIcon.SetGraphicByID(from.OutlinedGraphicID);
            toCurrencyIcon.SetGraphicByID(to.OutlinedGraphicID);
            // The currency name is wrapped in braces, and that part of the amount line is drawn in
            // the given highlight colour.
            amountToConvertTo.SetTextWithHighlightFormating("x" + Utils.FormatBigNumber(mostRecentConvert.Earned, true) + " {" + to.Name + "}", Utils.CreateColor(125, 196, 249), amountToConvertTo.GetFont(), "center", 1);
            Layout(lastWidth, lastHeight);
        }
    }
}
