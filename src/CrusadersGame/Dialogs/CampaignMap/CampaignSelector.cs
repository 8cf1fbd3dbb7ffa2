/*
 * Shows a banner with a scrolling list of campaigns whose rows are pooled CampaignSelectorItem
 * objects that the scroll window requests and returns as it needs them. Init sizes the banner to
 * the campaign count and lays out the list and, on console, the two bumper prompts.
 * SetSelectedItem records the selected campaign and its index, which GoToNextCampaign uses to step
 * cyclically past locked campaigns. Choices are reported outward through OnSelected. The selected
 * row, and every row while disabled, is put in SetState(false).
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.CampaignMap
{
    public class CampaignSelector : Drawable
    {
        Drawable background = new Drawable("CampaignMapBanner");
        public System.Action<CampaignDef> OnSelected;
        private CampaignDef selectedDef;
        /// <summary>
        /// Set in Init to 8 + 7 = 15 and passed to every row built afterwards.
        /// </summary>
        int scrollItemIndent;

        ScrollWindow<CampaignDef, CampaignSelectorItem> scrollWindow = new ScrollWindow<CampaignDef, CampaignSelectorItem>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);
        private ConsoleButton leftBump = new ConsoleButton();
        private ConsoleButton rightBump = new ConsoleButton();
        bool enabled = true;
        /// <summary>
        /// activeItems holds exactly the rows currently lent out by the pool, which is the set the
        /// state methods update.
        /// </summary>
        ObjectPool<CampaignSelectorItem> itemPool = new ObjectPool<CampaignSelectorItem>();
        List<CampaignSelectorItem> activeItems = new List<CampaignSelectorItem>();

        public CampaignSelector() : base()
        {
            addChild(background);
            background.NineRect = new Rect(0.4f, 0.1f, 0.6f, 0.25f);
            background.Height = 500;

            // Rows exist only while the scroll window displays them and are built and returned
            // through these two callbacks.
            scrollWindow.DisplayItemSource = GetCampaignSelectorItem;
            scrollWindow.DisplayItemReturn = ReturnCampaignSelectorItem;
            this.ScrollWindow.SetMaskLayer(10);
            scrollWindow.RemoveScrollBar();
            addChild(scrollWindow);

            if (GameSettings.IsConsole)
            {
                leftBump.Init(new ConsoleButtonData(GamepadButton.LeftBump));
                addChild(leftBump);
                rightBump.Init(new ConsoleButtonData(GamepadButton.RightBump));
                addChild(rightBump);
            }
        }

        public ScrollWindow<CampaignDef, CampaignSelectorItem> ScrollWindow { get { return scrollWindow; } }

        public CampaignDef SelectedCampaign { get { return selectedDef; } }

        /// <summary>
        /// When disabled, every row gets SetState(false); when enabled, every row except the
        /// selected one gets SetState(true).
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            this.enabled = enabled;
            if (!enabled)
            {
                activeItems.ForEach(b => { b.SetState(false); });
            }
            else
            {
                activeItems.ForEach(b => { b.SetState(!b.Selected); });
            }
        }

        private void ReturnCampaignSelectorItem(CampaignSelectorItem item)
        {
            itemPool.ReturnObject(item);
            activeItems.Remove(item);
        }

        /// <summary>
        /// Selection is matched by reference to selectedDef, so a new row reflects the current
        /// selection and enabled state.
        /// </summary>
        private CampaignSelectorItem GetCampaignSelectorItem(CampaignDef data)
        {
            CampaignSelectorItem returnValue = itemPool.GetNextObject();
            returnValue.Init(data, scrollItemIndent, ItemSelected, SetButtonStates);
            returnValue.Selected = data == selectedDef;
            returnValue.SetState(!returnValue.Selected && enabled);
            activeItems.Add(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Matches by campaign ID, scrolls that row into view and returns its drawable, or null if
        /// the campaign is not in the list.
        /// </summary>
        public CampaignSelectorItem EnsureCampaignVisible(CampaignDef data)
        {
            for (int i = 0; i < scrollWindow.ScrollPane.Items.Count; i++)
            {
                if (scrollWindow.ScrollPane.Items[i].Data.ID == data.ID)
                {
                    scrollWindow.ScrollPane.ScrollToItemIndex(i);
                    return scrollWindow.ScrollPane.Items[i].GetDrawable();
                }
            }
            return null;
        }
        /** Toggles the buttons so that only the selected button is enabled or disabled (depending on enabled state) */
        public void SetButtonStates(CampaignSelectorItem activeButton)
        {
            // Passed to each row as a callback; the clicked row is set false after the others,
            // whatever the enabled state.
            foreach (CampaignSelectorItem b in activeItems)
            {
                b.SetState(enabled);
            }
            activeButton.SetState(false);
        }

        /** For external use to set the selected state */
        public void SetSelectedItem(CampaignDef def)
        {
            // Matching is by reference; if def is not in campaigns, selectedCampaignIndex keeps
            // its old value.
            selectedDef = def;
            for (int i = 0; i < activeItems.Count; i++)
            {
                activeItems[i].Selected = activeItems[i].def == def;
                activeItems[i].SetState(!activeItems[i].Selected && enabled);
            }
            for (int i = 0; i < campaigns.Count; i++)
            {
                if (campaigns[i] == def)
                {
                    selectedCampaignIndex = i;
                    break;
                }
            }

        }

        private void ItemSelected(CampaignDef def)
        {
            OnSelected?.Invoke(def);
        }

        List<CampaignDef> campaigns;
        int selectedCampaignIndex;
        public void Init(List<CampaignDef> campaigns)
        {
            this.campaigns = campaigns;

            float scrollBarWidth = 7f;
            float scrollTop = 12f;
            float headerHeight = 55;
            // At least two rows of height are reserved. For example, one campaign gives 12 + 55 +
            // 2·(FixedHeight + Spacing) + 28, and the scroll window gets that height minus 67.
            background.Height = scrollTop + headerHeight + Math.Max(2, campaigns.Count) * (CampaignSelectorItem.FixedHeight + CampaignSelectorItem.Spacing) + 28;
            scrollItemIndent = 8 + (int)scrollBarWidth;
            scrollWindow.SetItems(campaigns, CampaignSelectorItem.FixedWidth, CampaignSelectorItem.FixedHeight + CampaignSelectorItem.Spacing);
            scrollWindow.Layout((int)(background.Width + 16), (int)(background.Height - scrollTop - headerHeight + 0), 1, new Vector2(), true);
            scrollWindow.X = -8;
            scrollWindow.Y = scrollTop;

            if (GameSettings.IsConsole)
            {
                // Each bumper is centered in its half of the banner. For example, width 200 and
                // bumper width 40 put the left one at +30 and the right one at 200 - 40 - 30 =
                // +130.
                leftBump.X = background.X + ((background.Width / 2) - leftBump.Width) / 2f;
                leftBump.Y = background.Y + background.Height;
                rightBump.X = background.X + background.Width - leftBump.Width - ((background.Width / 2) - leftBump.Width) / 2f;
                rightBump.Y = leftBump.Y;
            }

            scrollWindow.Enabled = true;
            // Gives the first displayed row the selected look after a rebuild.
            if (activeItems.Count != 0) SetButtonStates(activeItems[0]);
        }
        public void GoToNextCampaign(int dir)
        {
            // Adding campaigns.Count keeps the modulo non-negative for dir = -1. For example, 4
            // campaigns, index 0 and dir -1 give (0 + 4 - 1) % 4 = 3. Locked campaigns are skipped
            // in the same direction.
            int nextCampaignIndex = (selectedCampaignIndex + campaigns.Count + dir) % campaigns.Count;
            while (campaigns[nextCampaignIndex].IsLocked)
            {
                nextCampaignIndex = (nextCampaignIndex + campaigns.Count + dir) % campaigns.Count;
            }
            // selectedCampaignIndex is not changed here; it moves only when SetSelectedItem is
            // called.
            this.OnSelected(campaigns[nextCampaignIndex]);
        }

        public void EnableConsoleButtons(bool enable)
        {
            // The bumpers are added as children only on console.
            leftBump.Enabled = rightBump.Enabled = enable;
        }
    }
}
