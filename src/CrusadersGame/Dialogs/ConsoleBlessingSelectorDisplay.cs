/*
 * Lists the player's reset currencies as a scrolling column of gamepad-selectable rows and reports
 * which one is highlighted or confirmed. Init loads and sorts the definitions, then ResetWindow
 * feeds them to a ScrollWindow. When the window needs a row it asks GetItem for a pooled one, and
 * it hands rows back through ReturnItem, so the active list holds just the rows currently built.
 * Stick impulses and SelectBlessing move focus, scroll the focused row to the middle of the mask
 * and report its definition through onSet. An A press or SelectBlessing also fires onSelected.
 */
namespace CrusadersGame.Dialogs {
    using CrusadersGame.Defs;
    using CrusadersGame.GameScreen;
    using CrusadersGame.User;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    using UnityGameEngine.Display;
    using UnityGameEngine.GamePad;
    using UnityGameEngine.Utilities;

    public class ConsoleBlessingSelectorDisplay : Drawable {
        private int currentItemIndex;
        /// <summary>
        /// onSet gets the highlighted definition when the index changes or a pick is confirmed;
        /// onSelected is called with no argument once a pick is confirmed.
        /// </summary>
        private Action<ResetCurrencyDef> onSet;
        private Action onSelected;
        private CrusadersGameController controller;
        private int width;
        private int height;
        private Drawable background = new Drawable("ContainerBox2");
        /// <summary>
        /// Kept in SortCurrencyDefs order; currentItemIndex indexes this list, not the rows.
        /// </summary>
        private List<ResetCurrencyDef> resetCurrencyDefs = new List<ResetCurrencyDef>();
        private ScrollWindow<ResetCurrencyDef, ConsoleBlessingSelectorItem> window = new ScrollWindow<ResetCurrencyDef, ConsoleBlessingSelectorItem>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);
        private ObjectPool<ConsoleBlessingSelectorItem> pool = new ObjectPool<ConsoleBlessingSelectorItem>();
        /// <summary>
        /// Holds the rows the window has taken and not yet returned, which may cover only part of
        /// resetCurrencyDefs.
        /// </summary>
        private List<ConsoleBlessingSelectorItem> active = new List<ConsoleBlessingSelectorItem>();
        /// <summary>
        /// Ratio of the current width to baseWidth; row sizes are BaseWidth and BaseHeight
        /// multiplied by this.
        /// </summary>
        private float scale = 1f;
        private static readonly int baseWidth = ConsoleBlessingSelectorItem.BaseWidth;

        public ConsoleBlessingSelectorDisplay(Action<ResetCurrencyDef> onSet, Action onSelected) {
            this.onSet = onSet;
            this.onSelected = onSelected;
            this.background.NineRect = Drawable.DefaultNineRect;
            base.addChild(this.window);
            // The window builds rows through GetItem and returns them through ReturnItem, so
            // pooling and gamepad registration stay in this class.
            this.window.DisplayItemReturn = new Action<ConsoleBlessingSelectorItem>(this.ReturnItem);
            this.window.DisplayItemSource = new Func<ResetCurrencyDef, ConsoleBlessingSelectorItem>(this.GetItem);
            this.window.RemoveScrollBar();
        }

        /// <summary>
        /// Takes a row from the pool, binds it to def, sizes it by the current scale and records it
        /// in active. On console it is also registered with GamepadManager so it can take focus.
        /// </summary>
        private ConsoleBlessingSelectorItem GetItem(ResetCurrencyDef def) {
            ConsoleBlessingSelectorItem nextObject = this.pool.GetNextObject();
            nextObject.Init(def);
            nextObject.Layout((int) (ConsoleBlessingSelectorItem.BaseWidth * this.scale), (int) (ConsoleBlessingSelectorItem.BaseHeight * this.scale));
            this.active.Add(nextObject);
            if (GameSettings.IsConsole) {
                GamepadManager.Instance.AddElement(nextObject);
            }
            return nextObject;
        }

        public void Init(CrusadersGameController controller) {
            this.controller = controller;
            // This ID ordering is then replaced by the Sort below, where ID only breaks ties
            // between entries equal on permanence and owned amount.
            this.resetCurrencyDefs = (from d in CrusadersGameDataSet.Instance.ResetCurrencyDefines
                                      orderby d.ID
                                      select d).ToList<ResetCurrencyDef>();
            this.resetCurrencyDefs.Sort(new Comparison<ResetCurrencyDef>(this.SortCurrencyDefs));
            // Rebuilds the rows from the new list before the selection returns to the first entry
            // and the view scrolls to the top.
            this.ResetWindow();
            this.currentItemIndex = 0;
            this.window.SetScrollPercent(0f);
        }

        public void BlessingSelected() {
            if (this.onSet != null) {
                this.onSet(this.resetCurrencyDefs[this.currentItemIndex]);
            }
        }

        public IGamepadElement[] GetAllGamepadElements() {
            return this.active.ToArray();
        }

        /// <summary>
        /// Returns the built row whose Def matches the current definition, or null when that
        /// definition has no row in active.
        /// </summary>
        public IGamepadElement GetDefaultGamepadElement() {
            for (int i = 0; i < this.active.Count; i++) {
                if (this.active[i].Def == this.resetCurrencyDefs[this.currentItemIndex]) {
                    return this.active[i];
                }
            }
            return null;
        }

        private void Layout() {
            this.Layout(this.width, this.height);
        }

        /// <summary>
        /// scale is set before ResetWindow so rebuilt rows use the new size. Rows are rebuilt only
        /// when the size changes, and the stored size is updated last so that comparison sees the
        /// old values.
        /// </summary>
        public void Layout(int width, int height) {
            this.scale = ((float) width) / ((float) baseWidth);
            this.background.Width = width;
            this.background.Height = height;
            if ((this.width != width) || (this.height != height)) {
                this.ResetWindow();
            }
            this.window.Layout(width, height, 1, new Vector2(0f, 14f), false);
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Lets GamepadManager move focus, then scrolls by the distance from the focused row's top
        /// to the position that centres it in the mask. Example: a mask at ScreenY 100 with Height
        /// 400 and a row 100 high gives 100 + 200 - 50 = 250, so a row at ScreenY 400 passes 150 to
        /// ScrollPixelAmount. onSet fires only when the focused definition's index changes. Returns
        /// true in all cases.
        /// </summary>
        public bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector) {
            if ((axis == GamepadAxis.LeftStick) && (mode == GamepadAxisMode.Impulse)) {
                GamepadManager.Instance.Moved(vector);
                Drawable selectedElement = GamepadManager.Instance.SelectedElement as Drawable;
                Drawable mask = this.window.Mask;
                int scrollAmount = 0;
                int centredRowY = (int) ((mask.ScreenY + (mask.Height / 2f)) - (selectedElement.Height / 2f));
                scrollAmount = selectedElement.ScreenY - centredRowY;
                this.window.ScrollPixelAmount(scrollAmount, false);
                int selectedIndex = this.resetCurrencyDefs.IndexOf(((ConsoleBlessingSelectorItem) selectedElement).Def);
                if (this.currentItemIndex != selectedIndex) {
                    this.currentItemIndex = selectedIndex;
                    this.BlessingSelected();
                }
            }
            return true;
        }

        /// <summary>
        /// On A down, reports the current definition through onSet and onSelected, then marks its
        /// row selected again. Returns false in all cases.
        /// </summary>
        public bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode) {
            if ((button == GamepadButton.A) && (mode == GamepadButtonMode.Down)) {
                this.BlessingSelected();
                if (this.onSelected != null) {
                    this.onSelected();
                }
                for (int i = 0; i < this.active.Count; i++) {
                    if (this.active[i].Def == this.resetCurrencyDefs[this.currentItemIndex]) {
                        this.active[i].OnGamepadSelectionChanged(true);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Undoes GetItem: drops the row from active, unregisters it on console and puts it back in
        /// the pool.
        /// </summary>
        private void ReturnItem(ConsoleBlessingSelectorItem item) {
            this.active.Remove(item);
            if (GameSettings.IsConsole) {
                GamepadManager.Instance.RemoveElement(item);
            }
            this.pool.ReturnObject(item);
        }

        /// <summary>
        /// Performs the same focus, centring scroll and reporting as a stick move followed by an A
        /// press, but for a definition chosen in code. The definition needs a built row in active.
        /// </summary>
        public void SelectBlessing(ResetCurrencyDef currencyDef) {
            ConsoleBlessingSelectorItem element = this.active.Find(b => (b.Def == currencyDef));
            GamepadManager.Instance.SelectElement(element);
            Drawable selectable = element;
            Drawable mask = this.window.Mask;
            int scrollAmount = 0;
            int centredRowY = (int) ((mask.ScreenY + (mask.Height / 2f)) - (selectable.Height / 2f));
            scrollAmount = selectable.ScreenY - centredRowY;
            this.window.ScrollPixelAmount(scrollAmount, false);
            this.currentItemIndex = this.resetCurrencyDefs.IndexOf(((ConsoleBlessingSelectorItem) selectable).Def);
            this.BlessingSelected();
            if (this.onSelected != null) {
                this.onSelected();
            }
            for (int i = 0; i < this.active.Count; i++) {
                if (this.active[i].Def == this.resetCurrencyDefs[this.currentItemIndex]) {
                    this.active[i].OnGamepadSelectionChanged(true);
                }
            }
        }

        /// <summary>
        /// Comparison for List.Sort that orders permanent currencies first, then those with a
        /// positive amount, then higher IDs first. Each weight exceeds all smaller terms combined,
        /// so each rule only decides ties of the one before it. Example: a permanent with amount 0
        /// and ID 3 against b not permanent with amount 5 and ID 7 gives -20 + 5 + 1 = -14, so a
        /// sorts first.
        /// </summary>
        private int SortCurrencyDefs(ResetCurrencyDef a, ResetCurrencyDef b) {
            int order = 0;
            if (a.IsPermanent) {
                order -= 20;
            }
            if (b.IsPermanent) {
                order += 20;
            }
            if (a.CurrentAmount > 0.0) {
                order -= 5;
            }
            if (b.CurrentAmount > 0.0) {
                order += 5;
            }
            if (a.ID > b.ID) {
                order--;
            } else if (a.ID < b.ID) {
                order++;
            }
            return order;
        }

        /// <summary>
        /// Adds every definition in sorted order at the current scaled row size; the window then
        /// fetches rows through GetItem.
        /// </summary>
        private void ResetWindow() {
            this.window.Clear();
            foreach (ResetCurrencyDef def in this.resetCurrencyDefs) {
                this.window.AddItem(def, (int) (ConsoleBlessingSelectorItem.BaseWidth * this.scale), (int) (ConsoleBlessingSelectorItem.BaseHeight * this.scale));
            }
        }

        /// <summary>
        /// Refreshes only the rows currently built.
        /// </summary>
        public void UpdateDisplay() {
            foreach (ConsoleBlessingSelectorItem item in this.active) {
                item.UpdateDisplay();
            }
        }
    }
}
