/*
 * Runs the popup list for a SelectBox. A background grows upward from the box, then a scroll
 * window appears whose rows are pooled SelectBoxOption items supplied through its
 * DisplayItemSource and DisplayItemReturn callbacks. DisplayOptions toggles between showing and
 * hiding, and both tweens drive ShowTweenUpdate. currHeight holds the current progress from 0 to
 * 1, so a reversal starts where the last animation stopped. The scroll window is added only after
 * the show tween finishes and is removed as soon as hiding starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

using UnityGameEngine;
namespace CrusadersGame.Dialogs.TermsOfService
{
    public class SelectBoxOptions : Drawable
    {
        private SelectBox selectBox;

        private Drawable background = new Drawable("UI_DropDown_Box");

        private ScrollWindow<string> scrollWindow = new ScrollWindow<string>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);

        private int scrollWindowPadX = 2;
        private int scrollWindowPadY = 2;

        /// <summary>
        /// The same list passed to SelectBox.Init; only its Count is used here, to size the popup.
        /// </summary>
        private List<string> items; // All remaining things to scroll.
        private int maxNumDisplay = 12; // Stop displaying things after this many
        private int maxHeight = 200;
        private string font;

        private float currHeight;

        SimpleTween showTween = new SimpleTween();
        ObjectPool<SelectBoxOption> optionPool = new ObjectPool<SelectBoxOption>();
        SelectBoxOption metricItem = new SelectBoxOption();
        SimpleTween hideTween = new SimpleTween();
        private bool shown;

        /// <summary>
        /// Row height is measured once, from the first option ever added, and kept for all later
        /// lists.
        /// </summary>
        private int? itemHeight;
        public SelectBoxOptions(SelectBox selectBox, string font)
        {
            this.font = font;

            background.SetGameObjectName("?????");
            background.NineRect = Drawable.DefaultNineRect;
            background.ScaleY = 1;

            this.selectBox = selectBox;

            scrollWindow.DisplayItemSource = GetOption;
            scrollWindow.DisplayItemReturn = ReturnOption;
            scrollWindow.SetMaskLayer((int)PhysicalCamera.CameraLayer.UI);
            scrollWindow.ScrollBar.SetScrollerIcon("Icon_ScrollBar");

            background.ScaleY = 0;
        }

        public void Init(List<string> items)
        {
            this.items = items;
            SetOptions(items);
        }

        public void DisplayOptions()
        {
            if (!shown)
            {
                shown = true;
                this.addChild(background);

                // Example: 20 items with itemHeight 25 show 12 rows, so maxHeight is 300. 30 is
                // the fallback before any row has been measured.
                int numToDisplay = Math.Min(items.Count, maxNumDisplay);
                maxHeight = numToDisplay * (itemHeight ?? 30);
                showTween.Init(ShowTweenUpdate, SimpleTween.EaseLinear, currHeight, 1, 0.1f, false);
                showTween.OnFinish = ShowFinished;
            }
            else
            {
                Hide();
            }
        }

        private void ShowTweenUpdate(float currValue)
        {
            currHeight = currValue;
            // Heights under 20 pixels are made by scaling instead of setting Height. With
            // maxHeight 300 at progress 0.05, the height is 15 and ScaleY is 0.75.
            float newHeight = maxHeight * currValue;
            if (newHeight < 20)
            {
                background.ScaleY = (newHeight / 20f);
            }
            else
            {
                background.ScaleY = 1;
                background.Height = newHeight;
            }
            // Negative Y places the background above the box, so it grows upward.
            background.Y = -background.Height;
        }

        private void ShowFinished()
        {
            currHeight = 1;
            this.addChild(scrollWindow);
            scrollWindow.X = scrollWindowPadX;
            // The scroll window sits inside the background's top, inset by the padding.
            scrollWindow.Y = -maxHeight + scrollWindowPadY;
            scrollWindow.Layout((int)background.Width - (scrollWindowPadX * 2), maxHeight - scrollWindowPadY, 1, new Vector2(0, 0), true);
            scrollWindow.Enabled = true;

            // Scrolls so the selected value is in view; index 5 of 20 values gives 0.25.
            float curPos = selectBox.ValueIndex * 1f / selectBox.NumValues;
            Debug.Log("Scroll to ScrollPOs " + curPos);
            scrollWindow.ScrollPane.SetScrollPercent(curPos);
        }

        /// <summary>
        /// The scroll window calls this for each row it displays. Pooled options are initialised
        /// and given OnClick every time, since they may still carry an earlier value.
        /// </summary>
        private SelectBoxOption GetOption(string value)
        {
            SelectBoxOption option = optionPool.GetNextObject();
            option.Init(value, font, (int)background.Width);
            option.OnClick  = SelectValue;

            return option;
        }

        /// <summary>
        /// Picking a row sets the SelectBox value, then starts closing the popup.
        /// </summary>
        private void SelectValue(string value)
        {
            selectBox.SetCurrentValue(value);

            Hide();
        }

        public void AddOption(string value)
        {
            if (itemHeight == null)
            {
                // Must be done in the order.
                metricItem.Init(value, font, (int)background.Width);
                itemHeight = (int)metricItem.Height;
            }

            // 25 is the fallback if no height has been measured.
            scrollWindow.AddItem(value, (int)background.Width, itemHeight ?? 25);
        }

        public void Clear()
        {
            scrollWindow.Clear();
        }

        public void SetOptions(List<string> values)
        {
            Clear();
            foreach (string value in values)
            {
                AddOption(value);
            }
        }

        /// <summary>
        /// Stops the show tween so the two tweens don't both drive the background.
        /// </summary>
        private void Hide()
        {
            scrollWindow.Enabled = false;
            removeChild(scrollWindow);
            showTween.Stop();

            hideTween.Init(ShowTweenUpdate, SimpleTween.EaseLinear, currHeight, 0, 0.1f, false);
            hideTween.OnFinish = Hidden;
        }

        /// <summary>
        /// Resets the state so the next DisplayOptions grows again from zero height.
        /// </summary>
        private void Hidden()
        {
            background.RemoveFromParent();
            shown = false;
            currHeight = 0;
            background.ScaleY = 0;
        }

        private void ReturnOption(Drawable option)
        {
            optionPool.ReturnObject(option as SelectBoxOption);
        }

        /// <summary>
        /// Only the width is used; the popup height comes from the item count.
        /// </summary>
        public void Layout(int width, int height)
        {
            background.Width = width;
        }
    }
}
