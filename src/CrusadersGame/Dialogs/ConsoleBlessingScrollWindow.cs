/*
 * Presents a currency's upgrade tiers as a vertical scrolling list whose rows are built on demand.
 * The inner ScrollWindow asks GetItem for a row when a tier comes into view and hands it back to
 * ReturnItem when it leaves. Rows are pooled and tracked in active, and their gamepad elements are
 * registered with GamepadManager only while they are shown. Init supplies the tiers and resets the
 * list to the top, and Layout derives a scale from the width and rebuilds the rows when the size
 * changes. Left-stick impulses move the selection within the current row and scroll the list so
 * the selection stays centred.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
    public class ConsoleBlessingScrollWindow : Drawable
    {
        #region Constants
        private static readonly int         BaseWidth = 1296;
        #endregion

        #region Easily Mistakable
        ScrollWindow<ResetTierDef, ConsoleBlessingTier>     window = 
            new ScrollWindow<ResetTierDef, ConsoleBlessingTier>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);
        #endregion

        #region Private/Protected Properties
        //Objects
        ObjectPool<ConsoleBlessingTier>                                         pool = new ObjectPool<ConsoleBlessingTier>();
        /// <summary>
        /// Rows currently handed out to the scroll window. Update, UpdateDisplay and
        /// GetAllGamepadElements walk only these rows.
        /// </summary>
        List<ConsoleBlessingTier>                                               active = new List<ConsoleBlessingTier>();
        #endregion

        #region Private/Protected Fields
        private ResetCurrencyDef                                                currencyDef;
        private List<ResetTierDef>                                              tierDefs;
        /// <summary>
        /// Index into tierDefs of the tier holding the gamepad selection. Init resets it to 0, and
        /// each stick impulse updates it.
        /// </summary>
        private int                                                             currentTierIndex;
        private Action<ResetCurrencyDef, ResetUpgradeDef>                       onPurchase;

        /// <summary>
        /// Width divided by BaseWidth, set in Layout and used to size each row from
        /// ConsoleBlessingTier's base size.
        /// </summary>
        private float                                                           scale = 1f;

        private int                                                             width;
        private int                                                             height;
        #endregion

        #region Properties
        /// <summary>
        /// Finds the active row for the current tier; List.Find yields null when that tier has no
        /// row on screen.
        /// </summary>
        private ConsoleBlessingTier CurrentItem         { get { return active.Find((ConsoleBlessingTier item) => { return item.Def == tierDefs[currentTierIndex]; }); } }
        #endregion

        #region Private/Protected Methods
        private void ReturnItem(ConsoleBlessingTier item)
        {
            // Unregisters the row's gamepad elements before pooling it, so the manager keeps no
            // elements of a row that is off screen or about to be reused.
            active.Remove(item);

            foreach (IGamepadElement element in item.GetAllGamepadElements())
                GamepadManager.Instance.RemoveElement(element);

            pool.ReturnObject(item);
        }

        private ConsoleBlessingTier GetItem(ResetTierDef def)
        {
            ConsoleBlessingTier item = pool.GetNextObject();
            // A pooled row is reinitialised with the new tier and laid out at the current scale
            // before its elements are registered.
            item.Init(currencyDef, def, onPurchase);
            item.Layout((int)(ConsoleBlessingTier.BaseWidth * scale), (int)(ConsoleBlessingTier.BaseHeight * scale));
            active.Add(item);

            foreach (IGamepadElement element in item.GetAllGamepadElements())
                GamepadManager.Instance.AddElement(element);

            return item;
        }
        #endregion

        #region Interface
        public ConsoleBlessingScrollWindow()
        {
            addChild(window);

            window.DisplayItemReturn = ReturnItem;
            window.DisplayItemSource = GetItem;

            window.RemoveScrollBar();
        }

        public void Init(ResetCurrencyDef currencyDef, List<ResetTierDef> tierDefs, Action<ResetCurrencyDef, ResetUpgradeDef> onPurchase)
        {
            this.currencyDef = currencyDef;
            this.tierDefs = tierDefs;
            this.onPurchase = onPurchase;

            ResetWindow();

            currentTierIndex = 0;
            window.SetScrollPercent(0);
        }

        private void ResetWindow()
        {
            // Layout can run before Init, and with no tiers there is nothing to add.
            if (tierDefs == null)
                return;

            window.Clear();

            // Each tier is added at the scaled row size; the rows themselves are built later
            // through GetItem.
            foreach (ResetTierDef def in tierDefs)
                window.AddItem(def, (int)(ConsoleBlessingTier.BaseWidth * scale), (int)(ConsoleBlessingTier.BaseHeight * scale));
        }

        public void UpdateDisplay()
        {
            foreach (ConsoleBlessingTier item in active)
                item.UpdateDisplay();
        }

        private void Layout()
        {
            Layout(width, height);
        }

        public void Layout(int width, int height)
        {
            // Scale is updated before ResetWindow so that re-added items use the new size. The
            // size check compares against the stored values, which are overwritten only
            // afterwards.
            scale = (float)width / (float)BaseWidth;

            if (this.width != width || this.height != height)
                ResetWindow();

            window.Layout(width, height, 1, new Vector2(0, 0));

            this.width = width;
            this.height = height;
        }

        public void Update(float timeElapsed)
        {
            foreach (ConsoleBlessingTier item in active)
                item.Update(timeElapsed);
        }

        #region Gamepad Override

        public IGamepadElement[] GetAllGamepadElements()
        {
            // The list is reused across calls, and ToArray gives the caller its own copy.
            elements.Clear();
            foreach (ConsoleBlessingTier item in active)
                elements.AddRange(item.GetAllGamepadElements().ToList());
            return elements.ToArray();
        }
        List<IGamepadElement> elements = new List<IGamepadElement>();

        public IGamepadElement GetDefaultGamepadElement()
        {
            return CurrentItem.GetDefaultGamepadElement();
        }

        public bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            // Buttons are never consumed here, which leaves them to the owner.
            return false;
        }

        public bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            if (axis == GamepadAxis.LeftStick && mode == GamepadAxisMode.Impulse)
            {
                CurrentItem.OnGamepadOwnerAxis(axis, mode, vector);

                Drawable selectedDrawable = GamepadManager.Instance.SelectedElement as Drawable;

                Drawable mask = window.Mask as Drawable;
                int totalScroll = 0;
                // Centring example: a mask at screen Y 100 that is 600 high and a selected element
                // 100 high give maskMiddle 350, the top the element needs in order to be centred.
                // If the element sits at 500, ScrollPixelAmount gets 150.
                int maskMiddle = (int)(mask.ScreenY + (mask.Height / 2) - (selectedDrawable.Height / 2));
                totalScroll = selectedDrawable.ScreenY - maskMiddle;
                window.ScrollPixelAmount(totalScroll);

                // The selected element is cast to ConsoleBlessingTierUpgrade to read its tier,
                // which becomes the current tier for CurrentItem.
                currentTierIndex = tierDefs.IndexOf(((ConsoleBlessingTierUpgrade)selectedDrawable).TierDef);
            }

            // Every axis input is reported as handled, not only left-stick impulses.
            return true;
        }
        #endregion
        #endregion
    }
}
