/*
 * Shows one blessing currency as a header row (name, amount held, amount spent and a reset button
 * prompt) above a translucent panel that hosts either a scrolling list of upgrade tiers or a
 * conversion window. Init picks the mode from whether the currency is permanent and attaches only
 * the matching child. Layout must then be called to size and place everything, and it reruns
 * SetTexts so that the font chosen from screen height takes effect. Gamepad input goes first to
 * the active mode's child and is handled here only for exiting. ForceConvert and
 * ForceConvertComplete bracket a period in which the reset button is disabled and exit is blocked.
 */
using CrusadersGame.Dialogs.BlessingsStore.Convert;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
    public class ConsoleBlessingDisplay : Drawable
    {
        #region Constants
        /// <summary>
        /// Reference width the layout is designed for. Layout scales spacing by width / BaseWidth,
        /// so a display 648 wide gets scale 0.5.
        /// </summary>
        public static readonly int BaseWidth = 1296;
        private static readonly int baseSpacing = 20;
        #endregion

        #region Fields
        /// <summary>
        /// Selects which child window receives gamepad input: Scroll for permanent currencies,
        /// Convert otherwise.
        /// </summary>
        private enum Mode
        {
            Scroll,
            Convert,
        }

        private Action                                                  onExitBlessing;
        private CrusadersGameController                                 controller;

        private ResetCurrencyDef                                        currencyDef;
        private Action<ResetCurrencyDef>                                onResetCurrency;
        private Action<ResetCurrencyDef, ResetUpgradeDef>               onPurchaseUpgrade;
        private Action<ResetCurrencyDef, ResetCurrencyDef>              onConvert;

        private Drawable                                                blessingName = new Drawable();
        private Drawable                                                blessingHave = new Drawable();
        private Drawable                                                blessingSpent = new Drawable();
        private ConsoleButton                                           resetButton = new ConsoleButton();

        private Drawable                                                scrollBackground = new Drawable("ContainerBox2");
        private ConsoleBlessingScrollWindow                             scrollWindow = new ConsoleBlessingScrollWindow();

        private BlessingStoreConvertWindow                              convertWindow = new BlessingStoreConvertWindow();

        private Mode                                                    currentMode;

        private string                                                  textFont = "Tiamat36";
        /// <summary>
        /// Empty array returned by GetAllGamepadElements when currentMode matches neither case, so
        /// callers get an array rather than null.
        /// </summary>
        private IGamepadElement[]                                       noElements = new IGamepadElement[0];

        /// <summary>
        /// True between ForceConvert and ForceConvertComplete. While it is set,
        /// OnGamepadOwnerButton consumes every button the child window did not take, including B,
        /// so the player cannot leave.
        /// </summary>
        private bool                                                    forceConverting;

        private int                                                     width;
        private int                                                     height;
        #endregion

        #region Interface
        /// <summary>
        /// True once a mode child is attached: the scroll window for permanent currencies, or the
        /// convert window's panel otherwise.
        /// </summary>
        public bool Enterable
        {
            get
            {
                return scrollWindow.HasParent || convertWindow.ConvertPanel.HasParent;
            }
        }

        /// <summary>
        /// Only the header texts and the background are attached here; Init attaches the mode child
        /// and the reset button.
        /// </summary>
        public ConsoleBlessingDisplay(Action onExitBlessing)
        {
            this.onExitBlessing = onExitBlessing;

            addChild(blessingName);
            addChild(blessingHave);
            addChild(blessingSpent);
            addChild(scrollBackground);

            scrollBackground.NineRect = Drawable.DefaultNineRect;
            scrollBackground.Alpha = 0.5f;
        }
        
        public void Init(CrusadersGameController controller, ResetCurrencyDef currencyDef,
            Action<ResetCurrencyDef> onResetCurrency,
            Action<ResetCurrencyDef, ResetUpgradeDef> onPurchaseUpgrade,
            Action<ResetCurrencyDef, ResetCurrencyDef> onConvert)
        {
            this.controller = controller;
            this.currencyDef = currencyDef;
            this.onResetCurrency = onResetCurrency;
            this.onPurchaseUpgrade = onPurchaseUpgrade;
            this.onConvert = onConvert;

            // Detaches every mode-dependent child first, so calling Init again for another
            // currency does not leave the previous mode's window or button on screen.
            removeChild(scrollWindow);
            removeChild(convertWindow);
            removeChild(resetButton);

            if (currencyDef.IsPermanent)
            {
                currentMode = Mode.Scroll;

                // Generate a list of all the tier Defs
                List<ResetTierDef> tierDefs = controller.UserData.ResetUpgradeHandler.ResetTierDefs
                    .Where((tierDef) => { return tierDef.ResetCurrencyId == currencyDef.ID; }).ToList();

                // Only tiers whose ResetCurrencyId matches this currency are passed, so the list
                // shows just this blessing's tiers.
                scrollWindow.Init(currencyDef, tierDefs, onPurchaseUpgrade);
                addChild(scrollWindow);
                addChild(resetButton);
            }
            else
            {
                currentMode = Mode.Convert;

                // Non-permanent currencies get no tier list and no reset button; the convert
                // window reports through onConvert.
                convertWindow.Init(currencyDef, onConvert);
                addChild(convertWindow);
            }
        }

        public void ForceConvert()
        {
            forceConverting = true;
            resetButton.Enabled = false;
        }

        public void ForceConvertComplete()
        {
            forceConverting = false;
            resetButton.Enabled = true;
        }

        /// <summary>
        /// Call after currency amounts change. It refreshes the header texts and the visible tier
        /// rows, but not the convert window.
        /// </summary>
        public void UpdateDisplay()
        {
            SetTexts();

            scrollWindow.UpdateDisplay();
        }

        private void SetTexts()
        {
            // Before Init there is no currency, so Layout can run early without touching the
            // texts.
            if (currencyDef == null)
                return;

            // Name
            blessingName.SetText("" + currencyDef.Name, textFont, "left");

            // Have
            blessingHave.SetText("Have x" + currencyDef.CurrentAmount.FormatBigNumber(), textFont, "left");

            // Spent
            blessingSpent.SetText("Spent x" + currencyDef.AmountSpent.FormatBigNumber(), textFont, "left");

            // Button
            resetButton.Init(new ConsoleButtonData(GamepadButton.X, "$Reset", textFont));
        }

        private void Layout()
        {
            Layout(width, height);
        }

        public void Layout(int width, int height)
        {
            this.width = width;
            this.height = height;

            // Horizontal spacing scales with width relative to BaseWidth, while header height
            // comes from the rendered text.
            float scale = (float)width / (float)BaseWidth;

            // Uses the smaller font below a 1080 screen height. SetTexts runs right after, so the
            // text sizes measured below match the chosen font.
            if (GameSettings.ScreenHeight < 1080)
                textFont = "Tiamat26";
            else
                textFont = "Tiamat36";

            SetTexts();

            blessingName.X = 20 * scale;
            blessingName.Y = 0;

            resetButton.X = width - resetButton.Width - 20 * scale;
            // Centres the button vertically on the name's text line.
            resetButton.Y = blessingName.Y + (blessingName.TextHeight - resetButton.Height) / 2;

            // Example at width 1296 (scale 1): the name is 300 wide at X 20 and the button is 200
            // wide at X 1076, so spacing is 756. With Have and Spent each 200 wide, spacer is 118,
            // which puts Have at 438 and Spent at 756 and leaves three near-equal gaps.
            int spacing = (int)(resetButton.X - (blessingName.X + blessingName.TextWidth));
            int spacer = (int)((spacing - blessingHave.TextWidth - blessingSpent.TextWidth) / 3);

            blessingHave.X = blessingName.X + blessingName.TextWidth + spacer;
            blessingHave.Y = 0;

            blessingSpent.X = blessingHave.X + blessingHave.TextWidth + spacer;
            blessingSpent.Y = 0;

            int bgSpacing = (int)(baseSpacing * scale);

            scrollBackground.X  = 0f;
            scrollBackground.Y  = blessingName.Y + blessingName.TextHeight + bgSpacing;
            scrollBackground.Width  = width;
            // The panel fills the space from below the header to the bottom of the given height.
            scrollBackground.Height = (int)(height - scrollBackground.Y);

            // Both windows are inset 4 pixels on each side of the panel, 8 in total per dimension.
            // Both are laid out whatever the mode, so either one is already sized when Init
            // attaches it.
            scrollWindow.X = scrollBackground.X + 4;
            scrollWindow.Y = scrollBackground.Y + 4;
            scrollWindow.Layout((int)(scrollBackground.Width - 8), (int)(scrollBackground.Height - 8));

            convertWindow.X = scrollBackground.X + 4;
            convertWindow.Y = scrollBackground.Y + 4;
            convertWindow.Layout((int)(scrollBackground.Width - 8), (int)(scrollBackground.Height - 8));
        }

        /// <summary>
        /// Only the scroll window's rows are ticked; the convert window gets no per-frame update
        /// here.
        /// </summary>
        public void Update(float timeElapsed)
        {
            scrollWindow.Update(timeElapsed);
        }

        /// <summary>
        /// Elements come from whichever child matches the current mode.
        /// </summary>
        public IGamepadElement[] GetAllGamepadElements()
        {
            if (currentMode == Mode.Scroll)
                return scrollWindow.GetAllGamepadElements();

            if (currentMode == Mode.Convert)
                return convertWindow.GetAllGamepadElements();

            return noElements;
        }

        public IGamepadElement GetDefaultGamepadElement()
        {
            if (currentMode == Mode.Scroll)
                return scrollWindow.GetDefaultGamepadElement();

            if (currentMode == Mode.Convert)
                return convertWindow.GetDefaultGamepadElement();

            return null;
        }

        /// <summary>
        /// Order matters. The mode child gets the button first; a forced conversion then swallows
        /// the rest; only otherwise does releasing B (Up, not the press) call onExitBlessing.
        /// Returns true when the button was consumed.
        /// </summary>
        public bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            if (currentMode == Mode.Scroll && scrollWindow.OnGamepadOwnerButton(button, mode))
                return true;

            if (currentMode == Mode.Convert && convertWindow.OnGamepadOwnerButton(button, mode))
                return true;

            if (forceConverting)
                return true;

            if (button == GamepadButton.B && mode == GamepadButtonMode.Up)
            {
                if (onExitBlessing != null)
                    onExitBlessing();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stick input is only forwarded to the mode child; nothing here handles it directly.
        /// </summary>
        public bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            if (currentMode == Mode.Scroll && scrollWindow.OnGamepadOwnerAxis(axis, mode, vector))
                return true;

            if (currentMode == Mode.Convert && convertWindow.OnGamepadOwnerAxis(axis, mode, vector))
                return true;

            return false;
        }
        #endregion
    }
}
