/*
 * Wraps a horizontal ScrollWindow that shows formation-ability columns two at a time. Init
 * registers one entry per column, keyed by the index of its first effect; the window asks GetItem
 * for a column when it needs one and hands it back through ReturnItem. Both go through an object
 * pool, so columns are reused and rebuilt from the current effect list each time they are fetched.
 */
using System.Collections.Generic;
using CrusadersGame.Effects;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoFormationAbilityScrollWindow : Drawable
    {
        private static int padding = 10;
        /// <summary>
        /// Two columns of 280 plus a 10 gap each: 580, the visible width.
        /// </summary>
        public static readonly int BaseWidth = 2 * (ChampionInfoFormationAbilityColumn.BaseWidth + padding);
        public static readonly int BaseHeight = ChampionInfoFormationAbilityColumn.BaseHeight;

        private ScrollWindow<int> scrollWindow = new ScrollWindow<int>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);
        private List<Effect> items = new List<Effect>();
        /// <summary>
        /// Guarantees at least two columns (keys 0 and 2) for zero or few effects; missing slots
        /// show blank cards.
        /// </summary>
        private int minItems = 4;
        private ObjectPool<ChampionInfoFormationAbilityColumn> pool = new ObjectPool<ChampionInfoFormationAbilityColumn>();

        public ChampionInfoFormationAbilityScrollWindow()
        {
            addChild(scrollWindow);
            scrollWindow.Horz = true;
            scrollWindow.RemoveScrollBar();
            scrollWindow.SetMaskLayer(3);
            scrollWindow.DisplayItemReturn = ReturnItem;
            scrollWindow.DisplayItemSource = GetItem;
        }

        public ScrollWindow<int> ScrollWindow => scrollWindow;

        public void Init(List<Effect> items)
        {
            // Keeps the caller's list itself, which GetItem reads later.
            this.items = items;
            scrollWindow.Clear();
            scrollWindow.SetScrollPercent(0f);
            // Steps by two because each column holds two effects: 5 effects give keys 0, 2 and 4,
            // the last column holding effect 4 and a blank card.
            for (int i = 0; i < items.Count || i < minItems; i += 2)
            {
                scrollWindow.AddItem(i, ChampionInfoFormationAbilityColumn.BaseWidth + padding, ChampionInfoFormationAbilityColumn.BaseHeight);
            }
            scrollWindow.Enabled = true;
        }

        public void RemoveListeners()
        {
            // Only disables the window; the delegates set in the constructor stay attached.
            scrollWindow.Enabled = false;
        }

        private void ReturnItem(Drawable item)
        {
            pool.ReturnObject((ChampionInfoFormationAbilityColumn)item);
        }

        private ChampionInfoFormationAbilityColumn GetItem(int upgradeStart)
        {
            ChampionInfoFormationAbilityColumn champInfoFormationAbilityColumn = pool.GetNextObject();
            // A pooled column is re-initialised from the current list, so a column scrolled back
            // into view reflects the latest Init.
            champInfoFormationAbilityColumn.Init(items, upgradeStart);
            champInfoFormationAbilityColumn.Layout(ChampionInfoFormationAbilityItem.BaseWidth, ChampionInfoFormationAbilityItem.BaseHeight);
            return champInfoFormationAbilityColumn;
        }

        public void Layout(int width, int height)
        {
            scrollWindow.Layout(width, height, 1);
        }
    }
}
