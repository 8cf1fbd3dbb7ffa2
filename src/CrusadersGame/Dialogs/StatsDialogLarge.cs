/*
 * Shows the player's stats as one list item per entry of the static rows table, stacked under the
 * title bar. The dialog's size is fixed in the constructor from the row count. Each Show first
 * discards the previous rows, then builds and subscribes fresh ones. Hide only unsubscribes them,
 * so they stay attached until the next Show removes them.
 */
using System.Collections.Generic;
using CrusadersGame.Dialogs.Stats;
using CrusadersGame.GameScreen;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;

namespace CrusadersGame.Dialogs
{
    /// <summary>
    /// The player's stats, two to a row. Rows follow stat changes while the dialog is open.
    /// </summary>
    public class StatsDialogLarge : Dialog
    {
        /// <summary>
        /// A 640 px row with a 20 px margin on each side gives the dialog width of 680.
        /// </summary>
        private const int RowWidth = 640;
        private const int RowHeight = 34;
        private const int ColumnWidth = 200;

        /// <summary>
        /// Stat names as the stat handler reads them; the time row is formatted as a duration.
        /// </summary>
        private static readonly TwoStatItemData[] rows =
        {
            new TwoStatItemData("SecondsPlayed", "Time Played", "SecondsSinceReset", "Time Since Reset", true),
            new TwoStatItemData("MonsterKills", "Monsters Killed", "ThisResetMonsterKills", "Killed This Reset"),
            new TwoStatItemData("GoldGained", "Gold Gained", "HighestGoldHoarded", "Most Gold Held"),
            new TwoStatItemData("HighestAreaCompletedEver", "Highest Area", "Resets", "Resets"),
            new TwoStatItemData("TreasureChestsOpened", "Chests Opened"),
        };

        private GenericDialogBackground background;
        private List<TwoStatsListItem> items = new List<TwoStatsListItem>();

        public StatsDialogLarge(Drawable parentClip) : base(parentClip)
        {
            DialogWidth = RowWidth + 40;
            // With five rows the height is 34 * 5 + 120 = 290.
            DialogHeight = RowHeight * rows.Length + 120;
            background = new GenericDialogBackground("Stats", DialogWidth, DialogHeight, () => Hide());
            addChild(background);
            ClickBackgroundToClose = true;
        }

        public void Show(ActiveCampaignData activeCampaignData)
        {
            // Rows from an earlier Show are cleared first, so showing the dialog again does not
            // stack a second set.
            RemoveItems();
            background.Layout(DialogWidth, DialogHeight);
            // The first row starts 10 px below the title bar.
            float y = background.BottomOfTitleBar + 10;
            for (int i = 0; i < rows.Length; i++)
            {
                var item = new TwoStatsListItem(activeCampaignData);
                item.DrawableWidth = RowWidth;
                item.DrawableHeight = RowHeight;
                item.LeftDisplayWidth = ColumnWidth;
                item.RightDisplayWidth = ColumnWidth;
                // The Odd flag is written onto the shared static row data on every Show. Rows at
                // index 1 and 3 get the striped background.
                rows[i].Odd = i % 2 == 1;
                item.Init(rows[i]);
                // Each row subscribes to stat changes so it follows them while the dialog is open.
                // Hide undoes this.
                item.AddChangeListener();
                // An X of 20 centres the 640 px row inside the 680 px dialog.
                item.X = 20;
                item.Y = y;
                // Rows are 34 px apart, so the fifth row sits at BottomOfTitleBar + 10 + 136.
                y += RowHeight;
                addChild(item);
                items.Add(item);
            }
            ShowDialog(null);
        }

        /// <summary>
        /// Rows stop listening once hidden, so the dispatcher keeps none of them; the next Show
        /// drops them.
        /// </summary>
        public override void Hide(bool instant = false)
        {
            foreach (var item in items)
                item.RemoveChangeListener();
            base.Hide(instant);
        }

        private void RemoveItems()
        {
            foreach (var item in items)
            {
                // The listener is dropped here too, which covers a Show that comes with no Hide
                // since the last one.
                item.RemoveChangeListener();
                removeChild(item);
            }
            items.Clear();
        }
    }
}
