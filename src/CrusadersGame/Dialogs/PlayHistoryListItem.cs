/*
 * Builds one row of a play-history list from a PlayHistoryDef. PlayHistoryListItem picks at most
 * one of its pre-built row views (cinematic, quest, boss loot, chest, area header, reset,
 * purchase, buffs and others), or falls back to a plain date-and-text label. Callers must call
 * Init, then Layout with the row width, and only then read GetHeight, because the height is read
 * from a background box that Layout sizes. Most row views wrap ItemWithIconsAndLoot, which turns
 * lists of [graphic ID, before, after, optional flag] numbers into icon groups, plus up to six
 * loot boxes that can scroll. Child drawables come from object pools and go back to them on Clear,
 * so one row object can be reused for many defs.
 */
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.HeroDialog;
using CrusadersGame.Dialogs.Shop;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Data;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using ChestLootDetails = CrusadersGame.User.UserLootHandler.ChestLootDetails;

namespace CrusadersGame.Dialogs
{
    /// <summary>
    /// One reusable list row: it holds one instance of every row view, attaches only the one that
    /// matches the current def, and measures itself from a background box.
    /// </summary>
    internal class PlayHistoryListItem : Drawable
    {
        /// <summary>
        /// Shared translucent grey (0.6 on each channel, alpha 0.6) behind the header text of most
        /// row views; it is static and public, so a change affects every row.
        /// </summary>
        public static Color TextBackgroundColor = new Color(0.6f, 0.6f, 0.6f, 0.6f);

        /// <summary>
        /// Contract every row view follows: Clear resets it for reuse, Init reads the def, Layout
        /// positions children for a width, GetHeight reports the laid-out height, and GetDrawable
        /// returns the object to attach.
        /// </summary>
        private interface IItem
        {
            void Clear();

            void Init(PlayHistoryDef def, CrusadersGameController controller);

            int GetHeight();

            void Layout(int width);

            Drawable GetDrawable();
        }

        /// <summary>
        /// The row view chosen for the current def, or null when the def matched no view and the
        /// plain text label is shown.
        /// </summary>
        private IItem activeItem;
        private Drawable background = new Drawable();

        //Items
        private CinematicItem cinematic = new CinematicItem();

        private QuestItem quest = new QuestItem();
        private LootBossItem lootBoss = new LootBossItem();
        private JournalBossItem journalBoss = new JournalBossItem();
        private WelcomeBackItem welcomeBack = new WelcomeBackItem();
        private ChestItem chest = new ChestItem();
        private TextItem area = new TextItem();
        private TextItem finalItem = new TextItem();
        private ResetItem reset = new ResetItem();
        private RedeemItem redeem = new RedeemItem();
        private PremiumItem premium = new PremiumItem();
        private EventTokenSpentItem spentTokens = new EventTokenSpentItem();
        private BuffItem buff = new BuffItem();
        private TalentItem talent = new TalentItem();

        /// <summary>
        /// Every row view, so that Clear can reset and detach them all without knowing which one
        /// was active.
        /// </summary>
        private List<IItem> items = new List<IItem>();

        private Drawable seperatorLine = new Drawable();
        private Drawable text = new Drawable();
        public CrusadersGameController Controller;

        /// <summary>
        /// Only the background and the fallback text are attached for the whole life of the row;
        /// row views are attached and detached per Init.
        /// </summary>
        public PlayHistoryListItem(CrusadersGameController controller)
        {
            Controller = controller;
            background.NineRect = Drawable.DefaultNineRect;
            background.MouseEnabled = false;
            seperatorLine.MouseEnabled = false;
            text.MouseEnabled = false;

            items.Add(cinematic);
            items.Add(quest);
            items.Add(welcomeBack);
            items.Add(journalBoss);
            items.Add(lootBoss);
            items.Add(chest);
            items.Add(area);
            items.Add(finalItem);
            items.Add(reset);
            items.Add(redeem);
            items.Add(premium);
            items.Add(spentTokens);
            items.Add(buff);
            items.Add(talent);
            addChild(background);
            addChild(text);
        }

        /// <summary>
        /// Clear must run before SetItems: row views are reused between defs, and without it the
        /// previous def's icons, portraits and attached drawable would stay in the row.
        /// </summary>
        public void Init(PlayHistoryDef def)
        {
            Clear();
            SetItems(def);
        }

        /// <summary>
        /// Resets every row view, not only the active one, and detaches each one from this row, so
        /// after Clear no row view is a child.
        /// </summary>
        private void Clear()
        {
            foreach (IItem item in items)
            {
                item.Clear();
                item.GetDrawable().RemoveFromParent();
            }
            activeItem = null;
            text.SetText(string.Empty, "Verdana12", "left");
        }

        /// <summary>
        /// When a row view matches, only that view is initialised and attached and the fallback
        /// text stays empty; otherwise the text shows the date on one line and the def's display
        /// string on the next.
        /// </summary>
        private void SetItems(PlayHistoryDef def)
        {
            text.SetText(string.Empty, "Verdana12", "left");
            SetActiveItem(def);
            if (activeItem != null)
            {
                activeItem.Init(def, Controller);
                addChild(activeItem.GetDrawable());
                return;
            }
            string displayString = def.DisplayDate + "\n" + def.DisplayString;
            text.SetText(displayString, "Verdana12", "left");
            // Console builds redraw the same text in a larger font.
            if (GameSettings.IsConsole)
            {
                text.SetText(text.GetText(), "Tiamat16", "left");
            }
        }

        /// <summary>
        /// The if/else order sets the priority when a def carries more than one kind of info: a
        /// cinematic wins over a quest, a quest over boss info, and so on down to talents. If
        /// nothing matches, activeItem keeps the null value set by Clear.
        /// </summary>
        private void SetActiveItem(PlayHistoryDef def)
        {
            if (def.Cinematic != null)
            {
                activeItem = cinematic;
            }
            else if (def.QuestInfo != null)
            {
                activeItem = quest;
            }
            else if (def.BossInfoInstance.Active)
            {
                // Boss info has two layouts: the journal view with a centred heading, or the dated
                // loot view.
                if (def.BossInfoInstance.ForJournal)
                {
                    activeItem = journalBoss;
                }
                else
                {
                    activeItem = lootBoss;
                }
            }
            else if (def.ChestInfoInstance.Active)
            {
                activeItem = chest;
            }
            else if (def.IsAreaDef)
            {
                // Area and final rows are plain TextItems whose text is stored now; TextItem.Init
                // does nothing and the text is only drawn in Layout.
                area.SetItemText("Area " + def.AreaID, true);
                area.SetBackground(TextBackgroundColor);
                activeItem = area;
            }
            else if (def.NoDataLeft)
            {
                // The final row sets no background, so after Clear it draws with a clear box.
                finalItem.SetItemText("Loot data is unavailable before this point.", true);
                activeItem = finalItem;
            }
            else if (def.ResetInfoInstance.Active)
            {
                activeItem = reset;
            }
            else if (def.RedeemInfoInstance.Active)
            {
                activeItem = redeem;
            }
            else if (def.PremiumInfoInstance.Active)
            {
                activeItem = premium;
            }
            else if (def.EventTokenSpentInfoInstance.Active)
            {
                activeItem = spentTokens;
            }
            else if (def.BuffInfoInstance.Active)
            {
                activeItem = buff;
            }
            else if (def.WelcomeBackInstance.Active)
            {
                activeItem = welcomeBack;
            }
            else if (def.TalentInfoInstance.Active)
            {
                activeItem = talent;
            }
        }

        /// <summary>
        /// Valid only after Layout, which sizes the background; after Init alone it still holds the
        /// previous layout's height.
        /// </summary>
        public int GetHeight()
        {
            return (int)background.Height;
        }

        /// <summary>
        /// Stacks the fallback text, the active row view and the separator, then sizes the
        /// background to cover down to the bottom of the separator, and that size is what GetHeight
        /// returns.
        /// </summary>
        public void Layout(int width)
        {
            var item = text;


            item.X = 10;
            if (activeItem != null)
            {
                // The view's top is the text's X offset of 10 plus the text height, and the
                // separator sits right under the view's laid-out height. Example: text height 0
                // and view height 60 give view Y 10 and separator Y 70.
                activeItem.GetDrawable().Y = item.X + text.TextHeight;
                activeItem.Layout(width);
                seperatorLine.Y = activeItem.GetDrawable().Y + activeItem.GetHeight();
            }
            else
            {
                // With no row view, the separator is raised 5 pixels into the text's bottom edge.
                seperatorLine.Y = item.X + text.TextHeight - 5;
            }
            seperatorLine.X = 10;
            // The separator is a 5-pixel-high box as wide as the row, fading from white to clear.
            seperatorLine.GetSprite().SetAsBox(width, 5, Color.white, Color.clear);
            // The invisible background exists for measuring: its height is the separator's Y plus
            // its height, for example 70 + 5 = 75.
            background.GetSprite().SetAsBox(width, (int)(seperatorLine.Y + seperatorLine.Height), Color.clear, Color.clear);
        }

        //Items
        private abstract class DrawableWithIItem : Drawable, IItem
        {
            /// <summary>
            /// The shared icon-and-loot content that subclasses fill in Init; it is added as a
            /// child once here and kept through every reuse.
            /// </summary>
            protected ItemWithIconsAndLoot item = new ItemWithIconsAndLoot();

            public DrawableWithIItem()
            {
                addChild(item);
            }

            /// <summary>
            /// Resets only the inner content; the owner row detaches this drawable.
            /// </summary>
            public void Clear()
            {
                item.Clear();
            }

            public Drawable GetDrawable()
            {
                return this;
            }

            public int GetHeight()
            {
                return item.GetHeight();
            }

            public abstract void Init(PlayHistoryDef def, CrusadersGameController controller);

            /// <summary>
            /// The shared content is always centred within the width.
            /// </summary>
            public virtual void Layout(int width)
            {
                item.Layout(width, true);
            }
        }

        /// <summary>
        /// Shows an event-token balance change: one before-to-after icon group using the event
        /// token's graphic.
        /// </summary>
        private class EventTokenSpentItem : DrawableWithIItem
        {
            /// <summary>
            /// These lists are fields reused across Inits and are cleared first, so the single
            /// group does not pile up on reuse.
            /// </summary>
            private List<List<double>> icons = new List<List<double>>();
            private List<double> amounts = new List<double>();

            public EventTokenSpentItem() : base()
            {
            }

            public override void Init(PlayHistoryDef def, CrusadersGameController controller)
            {
                icons.Clear();
                amounts.Clear();
                // Reads the event from the user's special events by ID; this line needs that event
                // and its token to be present.
                int iconID = controller.UserData.SpecialEvents.GetEvent(def.EventTokenSpentInfoInstance.EventID).EventToken.GraphicID;
                double tokensBefore = def.EventTokenSpentInfoInstance.TokensBefore;
                double tokensAfter = def.EventTokenSpentInfoInstance.TokensAfter;
                // Three entries with no fourth flag, so the balances are shown with the big-number
                // formatter.
                amounts.Add(iconID);
                amounts.Add(tokensBefore);
                amounts.Add(tokensAfter);
                icons.Add(amounts);
                item.SetBackgroundColor(TextBackgroundColor);
                item.SetTextText("Spent event tokens on " + def.DisplayDate, "Tiamat14");
                if (GameSettings.IsConsole)
                {
                    item.Text.SetText(item.Text.GetText(), "Tiamat18", "left");
                }
                item.Init(controller, icons);
            }
        }

        /// <summary>
        /// Shows a cinematic as a vertical stack of speaker portraits with their lines of text,
        /// taking portraits from a pool that every CinematicItem shares.
        /// </summary>
        private class CinematicItem : Drawable, IItem
        {
            private List<PortraitWithText> activePortraits = new List<PortraitWithText>();
            /// <summary>
            /// Running bottom edge from the last Layout; GetHeight returns it, so it is 0 until the
            /// first Layout.
            /// </summary>
            private int y;

            /// <summary>
            /// Static, so portraits returned by one row can be handed out to any other row.
            /// </summary>
            private static ObjectPool<PortraitWithText> portraitTextpool = new ObjectPool<PortraitWithText>();

            public CinematicItem()
            {
            }

            /// <summary>
            /// Each portrait goes back to the pool and is detached before the list is emptied;
            /// without this, later rows would draw over stale portraits.
            /// </summary>
            public void Clear()
            {
                activePortraits.ForEach((PortraitWithText port) =>
                {
                    portraitTextpool.ReturnObject(port);
                    port.RemoveFromParent();
                });
                activePortraits.Clear();
            }

            public Drawable GetDrawable()
            {
                return this;
            }

            public int GetHeight()
            {
                return y;
            }

            /// <summary>
            /// Adds one portrait per sequence item and does not clear first, so the owner's Clear
            /// must run before it. The last argument alternates with the item index (true for 0, 2,
            /// 4…), so consecutive speakers get alternating layouts.
            /// </summary>
            public void Init(PlayHistoryDef def, CrusadersGameController controller)
            {
                for (int i = 0; i < def.Cinematic.SequenceItems.Count; i++)
                {
                    CinematicDef.CinematicSequenceItem item = def.Cinematic.SequenceItems[i];
                    PortraitWithText portrait = portraitTextpool.GetNextObject();
                    portrait.MouseEnabled = false;
                    portrait.MouseChildren = false;
                    activePortraits.Add(portrait);
                    addChild(portrait);
                    portrait.Init(item.GraphicID, item.Name, "Tiamat14", item.Text, "Verdana12", i % 2 == 0);
                    // On console the portrait is set up a second time with larger fonts, replacing
                    // the first setup.
                    if (GameSettings.IsConsole)
                    {
                        portrait.Init(item.GraphicID, item.Name, "Tiamat18", item.Text, "Tiamat16", i % 2 == 0);
                    }
                }
            }

            /// <summary>
            /// Places portraits 120 pixels apart at a height of 115, which leaves a 5-pixel gap,
            /// then takes 5 off the total so the last gap is not counted. Example: 3 portraits end
            /// with y = 3 × 120 − 5 = 355. With no portraits y ends at −5.
            /// </summary>
            public void Layout(int width)
            {
                y = 0;
                foreach (PortraitWithText p in activePortraits)
                {
                    p.Layout(width, 115);
                    p.RemoveCloseButton();
                    p.Show(true);
                    p.X = 0;
                    p.Y = y;
                    y += 120;
                }
                y -= 5;
            }
        }

        /// <summary>
        /// Shows a quest notification: a fixed 48×48 icon at the left and the quest text wrapping
        /// beside it.
        /// </summary>
        private class QuestItem : Drawable, IItem
        {
            /// <summary>
            /// Held from Init until Layout, because the text can only be wrapped once the width is
            /// known; Clear nulls it.
            /// </summary>
            private PlayHistoryDef def;
            private UniformScaledGraphic icon = new UniformScaledGraphic("QuestNotificationIcon", 48, 48, 1f);
            private Drawable text = new Drawable();

            public QuestItem()
            {
                icon.MouseEnabled = false;
                text.MouseEnabled = false;
                addChild(icon);
                addChild(text);
            }

            public void Clear()
            {
                def = null;
                text.SetText(string.Empty, "Verdana12", "left");
            }

            public Drawable GetDrawable()
            {
                return this;
            }

            public int GetHeight()
            {
                // Row height is the taller of the text and the icon, plus 5 pixels of spacing.
                return Math.Max((int)text.TextHeight, (int)icon.Height) + 5;
            }

            public void Init(PlayHistoryDef def, CrusadersGameController controller)
            {
                this.def = def;
            }

            public void Layout(int width)
            {
                // Nothing is laid out when Init has not run since the last Clear.
                if (def == null)
                {
                    return;
                }

                int startX = 20;
                // The text starts 5 pixels after the icon, and its wrap width leaves 5 pixels at
                // the right. Example: width 400 with a 48-wide icon puts the text at X 73 and
                // wraps it at 322.
                text.TextAreaWidth = width - (startX + icon.MaxWidth + 5) - 5;
                text.SetText(def.QuestInfo, "Verdana14", "left");
                if (GameSettings.IsConsole)
                {
                    text.SetText(text.GetText(), "Tiamat18", "left");
                }
                text.X = startX + icon.MaxWidth + 5;
                // Both the text and the icon are centred vertically against whichever of the two
                // is taller.
                text.Y = (Math.Max(text.TextHeight, icon.MaxHeight) - text.TextHeight) / 2f;
                icon.X = startX;
                icon.Y = (Math.Max(text.TextHeight, icon.MaxHeight) - icon.MaxHeight) / 2f;
            }
        }

        /// <summary>
        /// Shows chest use or a soft-currency purchase: an optional currency row, the chest count
        /// row, and the loot that came out.
        /// </summary>
        private class ChestItem : DrawableWithIItem
        {
            public ChestItem() : base()
            {
            }

            public override void Init(PlayHistoryDef def, CrusadersGameController controller)
            {
                List<List<double>> icons = new List<List<double>>();
                // A currency graphic ID other than −1 marks a currency purchase; then a currency
                // before-to-after group comes first. Otherwise the header counts the chests
                // opened.
                if (def.ChestInfoInstance.CurrencyGraphicID != -1)
                {
                    item.SetTextText("Performed Soft Currency Purchase on " + def.DisplayDate, "Tiamat14");
                    if (GameSettings.IsConsole)
                    {
                        item.Text.SetText(item.Text.GetText(), "Tiamat18", "left");
                    }
                    List<double> doubles = new List<double>();
                    doubles.Add(def.ChestInfoInstance.CurrencyGraphicID);
                    doubles.Add(def.ChestInfoInstance.CurrencyBefore);
                    doubles.Add(def.ChestInfoInstance.CurrencyAfter);
                    icons.Add(doubles);
                }
                else
                {
                    // Adds "s" to the chest type name only when more than one chest was used, for
                    // example "Opened 3 <name>s on <date>".
                    item.SetTextText("Opened " + def.ChestInfoInstance.ChestsUsed + " " + def.ChestInfoInstance.ChestType.Name + (def.ChestInfoInstance.ChestsUsed > 1 ? "s" : string.Empty) + " on " + def.DisplayDate, "Tiamat14");
                    if (GameSettings.IsConsole)
                    {
                        item.Text.SetText(item.Text.GetText(), "Tiamat18", "left");
                    }
                }
                item.SetBackgroundColor(TextBackgroundColor);
                // The chest count group is always appended, after any currency group.
                icons.Add(new List<double>() { def.ChestInfoInstance.ChestType.GraphicID, def.ChestInfoInstance.ChestsBefore, def.ChestInfoInstance.ChestsAfter });
                item.Init(controller, icons, def.ChestInfoInstance.Loot);
            }
        }

        /// <summary>
        /// Journal view of boss loot: a "Boss Loot" heading centred above the icon content, with no
        /// date and no header background.
        /// </summary>
        private class JournalBossItem : Drawable, IItem
        {
            private ItemWithIconsAndLoot item = new ItemWithIconsAndLoot();
            private Drawable text = new Drawable();

            public JournalBossItem()
            {
                addChild(text);
                addChild(item);
            }

            public void Clear()
            {
                text.SetText(string.Empty, "Verdana12", "left");
                item.Clear();
            }

            public Drawable GetDrawable()
            {
                return this;
            }

            public int GetHeight()
            {
                // The height is the heading's height plus the content's height, matching Layout,
                // which places the content right under the heading.
                return (int)text.TextHeight + item.GetHeight();
            }

            public void Init(PlayHistoryDef def, CrusadersGameController controller)
            {
                text.SetText("Boss Loot", "Tiamat14", "left");
                if (GameSettings.IsConsole)
                {
                    text.SetText(text.GetText(), "Tiamat18", "left");
                }
                List<List<double>> icons = new List<List<double>>();
                // A gem group appears only when the gem count changed; it is drawn with the fixed
                // graphic ID 557 and the big-number formatter.
                if (def.BossInfoInstance.BeforeGems != def.BossInfoInstance.AfterGems)
                {
                    icons.Add(new List<double>() { 557, def.BossInfoInstance.BeforeGems, def.BossInfoInstance.AfterGems });
                }

                // Each chest gets a single "+count" icon because its after value is −1; chest IDs
                // unknown to the data set are skipped.
                foreach (var chest in def.BossInfoInstance.ChestIDToChestCount)
                {
                    ChestTypeDef chestDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chest.Key);
                    if (chestDef != null)
                    {
                        icons.Add(new List<double>() { chestDef.GraphicID, chest.Value, -1 });
                    }
                }
                item.Init(controller, icons);
            }

            public void Layout(int width)
            {
                // The heading is centred within the width by its measured text width.
                text.X = (width - text.TextWidth) / 2;
                item.Y = text.TextHeight;
                item.Layout(width, true);
            }
        }

        /// <summary>
        /// Dated boss loot for an area: optional gem change and chests gained, with a grey header.
        /// </summary>
        private class LootBossItem : DrawableWithIItem
        {
            public LootBossItem() : base()
            {
            }

            public override void Init(PlayHistoryDef def, CrusadersGameController controller)
            {
                item.SetBackgroundColor(TextBackgroundColor);
                item.SetTextText("Obtained Area " + def.BossInfoInstance.AreaNumber + " Boss Loot on " + def.DisplayDate, "Tiamat14");
                if (GameSettings.IsConsole)
                {
                    item.Text.SetText(item.Text.GetText(), "Tiamat18", "left");
                }
                List<List<double>> icons = new List<List<double>>();
                if (def.BossInfoInstance.BeforeGems != def.BossInfoInstance.AfterGems)
                {
                    // The fourth entry 0 turns off big-number formatting, so the gem counts are
                    // shown as plain numbers.
                    icons.Add(new List<double>() { 557, def.BossInfoInstance.BeforeGems, def.BossInfoInstance.AfterGems, 0 });
                }

                foreach (var chest in def.BossInfoInstance.ChestIDToChestCount)
                {
                    ChestTypeDef chestDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chest.Key);
                    if (chestDef != null)
                    {
                        icons.Add(new List<double>() { chestDef.GraphicID, chest.Value, -1 });
                    }
                }
                item.Init(controller, icons);
            }
        }

        /// <summary>
        /// A plain text line with an optional background box; area headers and the final notice use
        /// it.
        /// </summary>
        private class TextItem : Drawable, IItem
        {
            /// <summary>
            /// Text and alignment are stored by SetItemText and drawn only in Layout, since the
            /// wrap width is not known before then.
            /// </summary>
            private string textToBeSetTo;
            private bool centered;
            private Color? backgroundColor;

            private Drawable text = new Drawable();
            private Drawable background = new Drawable();

            public TextItem()
            {
                addChild(background);
                addChild(text);
            }

            /// <summary>
            /// Clears the background colour but keeps the stored text; callers set new text before
            /// each use.
            /// </summary>
            public void Clear()
            {
                text.SetText(string.Empty, "Verdana12", "left");
                backgroundColor = null;
            }

            public Drawable GetDrawable()
            {
                return this;
            }

            public int GetHeight()
            {
                return (int)text.TextHeight;
            }

            public void SetItemText(string text, bool center)
            {
                textToBeSetTo = text;
                centered = center;
            }

            public void SetBackground(Color? backgroundColor)
            {
                this.backgroundColor = backgroundColor;
            }

            /// <summary>
            /// All content comes from SetItemText and SetBackground, so there is nothing to read
            /// from the def.
            /// </summary>
            public void Init(PlayHistoryDef def, CrusadersGameController controller)
            {
            }

            public void Layout(int width)
            {
                text.TextAreaWidth = width;
                // Console builds redraw in a larger font and keep the alignment chosen here.
                text.SetText(textToBeSetTo, "Tiamat16", centered ? "center" : "left");
                if (GameSettings.IsConsole)
                {
                    text.SetText(text.GetText(), "Tiamat20", text.GetAlignment());
                }
                // With no colour set, the background box is drawn clear and only sizes the area.
                background.GetSprite().SetAsBox(width, (int)text.TextHeight, backgroundColor ?? Color.clear, backgroundColor ?? Color.clear);
            }
        }

        /// <summary>
        /// Shows a reset: the reset currency change, with any gem change placed before it.
        /// </summary>
        private class ResetItem : DrawableWithIItem
        {
            public ResetItem() : base()
            {
            }

            public override void Init(PlayHistoryDef def, CrusadersGameController controller)
            {
                // A journal reset gets the wording "Last reset" in a larger font than a regular
                // reset.
                if (def.ResetInfoInstance.ForJournal)
                {
                    item.SetTextText("Last reset on " + def.DisplayDate, "Tiamat18");
                    if (GameSettings.IsConsole)
                    {
                        item.Text.SetText(item.Text.GetText(), "Tiamat20", "left");
                    }
                }
                else
                {
                    item.SetTextText("Reset on " + def.DisplayDate, "Tiamat14");
                    if (GameSettings.IsConsole)
                    {
                        item.Text.SetText(item.Text.GetText(), "Tiamat18", "left");
                    }
                }
                item.SetBackgroundColor(TextBackgroundColor);
                // The reset currency group has no flag, so it is shown with the big-number
                // formatter.
                List<List<double>> icons = new List<List<double>>()
                {
                    new List<double>() { def.ResetInfoInstance.ResetCurrencyGraphic, def.ResetInfoInstance.BeforeResetCurrency, def.ResetInfoInstance.AfterResetCurrency }
                };
                if (def.ResetInfoInstance.BeforeGems != def.ResetInfoInstance.AfterGems)
                {
                    // Inserted at index 0 so the gem change comes before the currency change, with
                    // plain numbers because of the 0 flag.
                    icons.Insert(0, new List<double>() { 557, def.ResetInfoInstance.BeforeGems, def.ResetInfoInstance.AfterGems, 0 });
                }
                item.Init(controller, icons);
            }
        }

        /// <summary>
        /// Shows a redemption: the def's own display string, centred, and one "+count" icon for
        /// each redeemed chest.
        /// </summary>
        private class RedeemItem : DrawableWithIItem
        {
            public RedeemItem() : base()
            { }

            public override void Init(PlayHistoryDef def, CrusadersGameController controller)
            {
                item.SetBackgroundColor(TextBackgroundColor);
                // The true argument stores centring, which Layout applies over the full width. On
                // console the text is redrawn with "left", but the centring flag is kept.
                item.SetTextText(def.DisplayString, "Tiamat12", true);
                if (GameSettings.IsConsole)
                {
                    item.Text.SetText(item.Text.GetText(), "Tiamat16", "left");
                }
                List<List<double>> icons = new List<List<double>>();
                // ChestDefs and ChestAmounts are read as parallel lists by index; chest IDs
                // unknown to the data set are skipped, along with their amounts.
                for (int i = 0; i < def.RedeemInfoInstance.ChestDefs.Count; i++)
                {
                    int chestID = def.RedeemInfoInstance.ChestDefs[i];
                    ChestTypeDef chestDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestID);
                    if (chestDef != null)
                    {
                        icons.Add(new List<double>() { chestDef.GraphicID, def.RedeemInfoInstance.ChestAmounts[i], -1 });
                    }
                }
                item.Init(controller, icons);
            }
        }

        /// <summary>
        /// Shows a premium purchase: chests whose counts changed, plus the purchase's loot.
        /// </summary>
        private class PremiumItem : DrawableWithIItem
        {
            public PremiumItem() : base()
            {
            }

            public override void Init(PlayHistoryDef def, CrusadersGameController controller)
            {
                item.SetBackgroundColor(TextBackgroundColor);
                item.SetTextText("Performed a purchase on " + def.DisplayDate, "Tiamat14");
                if (GameSettings.IsConsole)
                {
                    item.Text.SetText(item.Text.GetText(), "Tiamat18", "left");
                }

                List<List<double>> icons = new List<List<double>>();
                // Walks only the keys in ChestsAfter; a chest missing from ChestsBefore counts as
                // 0 before. Example: before missing and after 2 gives a 0 → 2 group, while 5 → 5
                // is skipped.
                foreach (var chestEntry in def.PremiumInfoInstance.ChestsAfter)
                {
                    int before = def.PremiumInfoInstance.ChestsBefore.ContainsKey(chestEntry.Key) ? def.PremiumInfoInstance.ChestsBefore[chestEntry.Key] : 0;
                    int after = chestEntry.Value;
                    if (before == after)
                    {
                        continue;
                    }
                    // Keys are numeric strings; int.Parse throws on any other text.
                    ChestTypeDef chestDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(int.Parse(chestEntry.Key));
                    if (chestDef == null)
                    {
                        continue;
                    }
                    icons.Add(new List<double>() { chestDef.GraphicID, before, after });
                }
                item.Init(controller, icons, def.PremiumInfoInstance.Loot);
            }
        }

        /// <summary>
        /// Shows a welcome-back reward: a gold change group, plus an event token change when an
        /// event is named.
        /// </summary>
        private class WelcomeBackItem : DrawableWithIItem
        {
            public WelcomeBackItem() : base()
            {
            }

            public override void Init(PlayHistoryDef def, CrusadersGameController controller)
            {
                item.SetBackgroundColor(TextBackgroundColor);
                item.SetTextText("Welcome Back " + def.DisplayDate, "Tiamat14");
                if (GameSettings.IsConsole)
                {
                    item.Text.SetText(item.Text.GetText(), "Tiamat18", "left");
                }

                List<List<double>> icons = new List<List<double>>();
                // The gold group always uses the fixed graphic ID 69 and the big-number formatter.
                List<double> gold = new List<double>() { 69, def.WelcomeBackInstance.goldBefore, def.WelcomeBackInstance.goldAfter };
                icons.Add(gold);
                // An event ID of 0 means no event; a nonzero ID that the user's events cannot find
                // is also skipped.
                if (def.WelcomeBackInstance.EventID != 0)
                {
                    var evt = controller.UserData.SpecialEvents.GetEvent(def.WelcomeBackInstance.EventID);
                    if (evt != null)
                    {
                        int tokenID = evt.EventToken.GraphicID;
                        List<double> tokens = new List<double>() { tokenID, def.WelcomeBackInstance.tokensBefore, def.WelcomeBackInstance.tokensAfter };
                        icons.Add(tokens);
                    }
                }
                item.Init(controller, icons);
            }
        }

        /// <summary>
        /// Shows buffs used, as before-to-after groups, each with a tooltip describing the buff.
        /// </summary>
        private class BuffItem : DrawableWithIItem
        {
            public BuffItem() : base()
            {
            }

            public override void Init(PlayHistoryDef def, CrusadersGameController controller)
            {
                item.SetTextText("Used Buffs on" + def.DisplayDate, "Tiamat14");
                if (GameSettings.IsConsole)
                {
                    item.Text.SetText(item.Text.GetText(), "Tiamat18", "left");
                }
                item.SetBackgroundColor(TextBackgroundColor);

                List<List<double>> icons = new List<List<double>>();
                Dictionary<List<double>, ToolTipData> dict = new Dictionary<List<double>, ToolTipData>();
                // Only buffs that are in the data set and in both the before and after maps are
                // shown.
                foreach (KeyValuePair<int, int> kvp in def.BuffInfoInstance.BuffsBefore)
                {
                    BuffDef buffDef = CrusadersGameDataSet.Instance.GetBuffDefByID(kvp.Key);
                    if (buffDef == null || !def.BuffInfoInstance.BuffsAfter.ContainsKey(kvp.Key))
                    {
                        continue;
                    }
                    int icon = buffDef.Graphic;
                    double before = kvp.Value;
                    double after = def.BuffInfoInstance.BuffsAfter[kvp.Key];
                    List<double> buff = new List<double>() { icon, before, after };
                    ToolTipData data = new ToolTipData(controller);
                    data.BuildFrom(buffDef, false, false);
                    // The dictionary is keyed by the same list object passed in icons; List has
                    // reference equality, so SetIcons finds the tooltip only through that same
                    // instance.
                    dict.Add(buff, data);
                    icons.Add(buff);
                }
                item.Init(controller, icons, null, dict);
            }
        }

        /// <summary>
        /// Shows a talent entry: its title and date, with icon data that the def already supplies
        /// in the shared list format.
        /// </summary>
        private class TalentItem : DrawableWithIItem
        {
            public TalentItem()
            {
            }

            public override void Init(PlayHistoryDef def, CrusadersGameController controller)
            {
                item.SetBackgroundColor(TextBackgroundColor);
                item.SetTextText(def.TalentInfoInstance.Title + " " + def.DisplayDate, "Tiamat14");
                if (GameSettings.IsConsole)
                {
                    item.Text.SetText(item.Text.GetText(), "Tiamat18", "left");
                }

                item.Init(controller, def.TalentInfoInstance.Icons);
            }
        }

        /// <summary>
        /// Shared content for most row views: a header text with an optional background, icon
        /// groups built from number lists, and up to six loot boxes with left and right buttons to
        /// page through more. Init fills it, Layout positions it and GetHeight measures it, so
        /// Layout must come before the height is read.
        /// </summary>
        private class ItemWithIconsAndLoot : Drawable
        {
            /// <summary>
            /// Single icons from entries whose after value is −1, each shown as "+count".
            /// </summary>
            private List<IconWithText> gainedIcons = new List<IconWithText>();
            /// <summary>
            /// Flat list holding three icons per entry: the before value, the after value and the
            /// difference, always in that order and multiple of three, which Layout reads in steps
            /// of 3.
            /// </summary>
            private List<IconWithText> beforeToAfterIcons = new List<IconWithText>();
            private ObjectPool<IconWithText> iconPool = new ObjectPool<IconWithText>();

            /// <summary>
            /// Arrows between the before and after icons; Layout rebuilds them from the pool each
            /// time.
            /// </summary>
            private List<UniformScaledGraphic> arrows = new List<UniformScaledGraphic>();
            private ObjectPool<UniformScaledGraphic, int, int, float> arrowPool = new ObjectPool<UniformScaledGraphic, int, int, float>();

            private CrusadersGameController controller;
            private List<LootBox> loots = new List<LootBox>();
            /// <summary>
            /// Every loot entry, of which at most six are shown at once; currentScrollAmount is the
            /// index of the first one shown.
            /// </summary>
            private List<ChestLootDetails> chestLoots;
            private ObjectPool<LootBox, CrusadersGameController> lootPool = new ObjectPool<LootBox, CrusadersGameController>();
            private int currentScrollAmount;

            private DrawableButton leftButton = new DrawableButton("Button_SimpleYellow", string.Empty);

            private DrawableButton rightButton = new DrawableButton("Button_SimpleYellow", string.Empty);
            private Drawable leftButtonIcon = new Drawable("UI_AdventureItemBox_Arrow");
            private Drawable rightButtonIcon = new Drawable("UI_AdventureItemBox_Arrow");

            private Drawable text = new Drawable();
            private Drawable textBackground = new Drawable();
            private Color? backgroundColor;
            private bool centered;
            /// <summary>
            /// The drawables placed by the last Layout; the next Layout resets their Y before
            /// shifting them down again, so the offsets do not add up across repeated layouts.
            /// </summary>
            private List<Drawable> contentList = new List<Drawable>();

            public Drawable Text
            {
                get
                {
                    return text;
                }
            }

            public ItemWithIconsAndLoot()
            {
                // The left icon is the same arrow graphic mirrored horizontally.
                leftButtonIcon.ScaleX = -1f;
                leftButtonIcon.MouseEnabled = false;
                rightButtonIcon.MouseEnabled = false;
                text.MouseEnabled = false;
                textBackground.MouseEnabled = false;
                leftButton.addChild(leftButtonIcon);
                rightButton.addChild(rightButtonIcon);
                leftButton.OnClick = delegate
                {
                    scrollLoot(-1);
                };
                rightButton.OnClick = delegate
                {
                    scrollLoot(1);
                };
                addChild(textBackground);
                addChild(text);
            }

            /// <summary>
            /// Moves the six-box window by one entry and clamps it to the range 0 to count − 6,
            /// then reloads all six boxes. Example: with 10 loots the first shown index stays
            /// between 0 and 4, so boxes show entries 4–9 at the far right. The buttons are only
            /// attached when there are more than 6 loots, so six boxes exist whenever this runs.
            /// </summary>
            private void scrollLoot(int amount)
            {
                if (currentScrollAmount + amount < 0)
                {
                    currentScrollAmount = 0;
                }
                else if (currentScrollAmount + amount >= chestLoots.Count - 6)
                {
                    currentScrollAmount = chestLoots.Count - 6;
                }
                else
                {
                    currentScrollAmount += amount;
                }
                for (int i = 0; i < 6; i++)
                {
                    loots[i].Init(chestLoots[currentScrollAmount + i]);
                }
            }

            /// <summary>
            /// Returns every icon, arrow and loot box to its pool and detaches it, then resets the
            /// text, colour and centring, so the next Init starts empty.
            /// </summary>
            public void Clear()
            {
                gainedIcons.ForEach(delegate (IconWithText icon)
                {
                    iconPool.ReturnObject(icon);
                    icon.RemoveFromParent();
                });
                gainedIcons.Clear();
                beforeToAfterIcons.ForEach(delegate (IconWithText icon)
                {
                    iconPool.ReturnObject(icon);
                    icon.RemoveFromParent();
                });
                beforeToAfterIcons.Clear();
                arrows.ForEach(delegate (UniformScaledGraphic arrow)
                {
                    arrowPool.ReturnObject(arrow);
                    arrow.RemoveFromParent();
                });
                arrows.Clear();
                loots.ForEach(delegate (LootBox loot)
                {
                    lootPool.ReturnObject(loot);
                    loot.RemoveFromParent();
                });
                loots.Clear();
                text.SetText(string.Empty, "Verdana12", "left");
                backgroundColor = null;
                centered = false;
            }

            public Drawable GetDrawable()
            {
                return this;
            }

            public int GetHeight()
            {
                // A header adds its height plus a 5-pixel gap. Only one content kind is measured,
                // in the order before-to-after, single icons, loot, because Layout puts them all
                // on one line.
                int height = (int)((text.TextHeight == 0) ? 0 : text.TextHeight + 5);
                if (beforeToAfterIcons.Count != 0)
                {
                    return height + beforeToAfterIcons[0].GetHeight();
                }
                if (gainedIcons.Count != 0)
                {
                    return height + gainedIcons[0].GetHeight();
                }
                if (loots.Count != 0)
                {
                    return height + (int)loots[0].Height;
                }
                return height;
            }

            /// <summary>
            /// Centring is stored as well as applied, because Layout redraws centred text across
            /// the full width.
            /// </summary>
            public void SetTextText(string text, string font, bool centered = false)
            {
                this.text.SetText(text, font, centered ? "center" : "left");
                this.centered = centered;
            }

            public void SetBackgroundColor(Color? color)
            {
                this.backgroundColor = color;
            }

            /// <summary>
            /// Stores chestLoots even when it is null, so a later Layout hides the scroll buttons.
            /// Icons are built before loot boxes.
            /// </summary>
            public void Init(CrusadersGameController controller, List<List<double>> icons = null, List<ChestLootDetails> loots = null, Dictionary<List<double>, ToolTipData> tooltipsForIcons = null)
            {
                this.controller = controller;
                chestLoots = loots;
                if (icons != null)
                {
                    SetIcons(icons, tooltipsForIcons);
                }
                if (loots != null)
                {
                    SetLoots(loots);
                }
            }

            /// <summary>
            /// Creates at most six boxes for the first six entries and resets scrolling to the
            /// start; scrollLoot reloads these same boxes later.
            /// </summary>
            private void SetLoots(List<ChestLootDetails> loots)
            {
                currentScrollAmount = 0;
                for (int i = 0; i < 6 && i < loots.Count; i++)
                {
                    ChestLootDetails loot = loots[i];
                    LootBox box = lootPool.GetNextObject(controller);
                    box.Init(loot);
                    addChild(box);
                    this.loots.Add(box);
                }
            }

            /// <summary>
            /// Each entry is [graphic ID, before, after, optional flag]. A fourth value of 1, or no
            /// fourth value, turns on the big-number formatter; any other value shows raw numbers.
            /// An after value of −1 makes one "+before" icon; any other value makes a three-icon
            /// group.
            /// </summary>
            private void SetIcons(List<List<double>> icons, Dictionary<List<double>, ToolTipData> tooltips = null)
            {
                foreach (List<double> iconData in icons)
                {
                    double iconID = iconData[0];
                    double before = iconData[1];
                    double after = iconData[2];

                    bool isLong = iconData.Count > 3 ? iconData[3] == 1 : true;
                    var toolTipData = tooltips != null && tooltips.ContainsKey(iconData) ? tooltips[iconData] : null;
                    //Gained Icons
                    IconWithText gainedIcon = iconPool.GetNextObject();
                    gainedIcon.Data = toolTipData;
                    gainedIcon.Icon.SetGraphicByID((int)iconID);
                    // The prefix is added only when before is positive; "+" marks a gained amount
                    // and "x" a count. Example: [id, 3, −1] shows "+3".
                    string text = after == -1 ? "+" : "x";
                    gainedIcon.Text.SetText((before > 0 ? text : string.Empty) + (isLong ? Utils.FormatBigNumber(before) : string.Empty + before), "Tiamat12", "left");
                    if (GameSettings.IsConsole)
                    {
                        gainedIcon.Text.SetText(gainedIcon.Text.GetText(), "Tiamat16", "left");
                    }
                    addChild(gainedIcon);

                    //1 part before after icon
                    if (after != -1)
                    {
                        //2 part before after icon
                        IconWithText beforeIcon = iconPool.GetNextObject();
                        beforeIcon.Data = toolTipData;
                        beforeIcon.Icon.SetGraphicByID((int)iconID);
                        // Despite its name, this second icon shows the after value.
                        beforeIcon.Text.SetText("x" + (isLong ? Utils.FormatBigNumber(after) : string.Empty + after), "Tiamat12", "left");
                        if (GameSettings.IsConsole)
                        {
                            beforeIcon.Text.SetText(beforeIcon.Text.GetText(), "Tiamat16", "left");
                        }
                        addChild(beforeIcon);

                        //3 part before after icon
                        IconWithText afterIcon = iconPool.GetNextObject();
                        afterIcon.Data = toolTipData;
                        afterIcon.Icon.SetGraphicByID((int)iconID);
                        // The difference is signed by hand for the formatted case, since only its
                        // absolute value is formatted. Example: before 1500 and after 1000 give
                        // "(-" + format(500) + ")", and 1000 → 1500 gives "(+" + format(500) +
                        // ")". In the raw case the number's own minus sign is used.
                        var diff = after - before;
                        var diffText = "(" + (diff > 0 ? "+" : string.Empty);
                        if (isLong)
                        {
                            diffText += (diff < 0 ? "-" : string.Empty) + Utils.FormatBigNumber(Math.Abs(diff));
                        }
                        else
                        {
                            diffText += diff;
                        }
                        diffText += ")";
                        afterIcon.Text.SetText(diffText, "Tiamat12", "left");
                        if (GameSettings.IsConsole)
                        {
                            afterIcon.Text.SetText(afterIcon.Text.GetText(), "Tiamat16", "left");
                        }
                        addChild(afterIcon);

                        // Added in this order as one triple, which Layout relies on when it reads
                        // them in steps of 3.
                        beforeToAfterIcons.Add(gainedIcon);
                        beforeToAfterIcons.Add(beforeIcon);
                        beforeToAfterIcons.Add(afterIcon);
                    }
                    else
                    {
                        gainedIcons.Add(gainedIcon);
                    }
                }
            }

            /// <summary>
            /// Lays everything out left to right on one line starting at X 5, optionally centres
            /// that line in the width, then moves all content under the header text when there is
            /// one.
            /// </summary>
            public void Layout(int width, bool center = false)
            {
                int startX = 5;
                // The header background spans the full width at the text's height, and is clear
                // when no colour is set.
                textBackground.GetSprite().SetAsBox(width, (int)text.TextHeight, backgroundColor ?? Color.clear, backgroundColor ?? Color.clear);

                contentList.ForEach((Drawable d) => d.Y = 0);
                contentList.Clear();
                arrows.ForEach(delegate (UniformScaledGraphic oldArrow)
                {
                    arrowPool.ReturnObject(oldArrow);
                    oldArrow.RemoveFromParent();
                });
                arrows.Clear();

                for (int j = 0; j < gainedIcons.Count; j++)
                {
                    IconWithText icon = gainedIcons[j];
                    icon.X = startX;
                    icon.Icon.SetSize(32, 32);
                    icon.Layout(IconWithText.Position.Below);
                    // Single icons are spaced 15 pixels apart.
                    startX += icon.GetWidth() + 15;
                    contentList.Add(icon);
                }

                // Each triple is drawn as before icon, arrow, after icon and difference, with gaps
                // of 5, 5, 3 and then 20 before the next group.
                for (int k = 0; k < beforeToAfterIcons.Count; k += 3)
                {
                    IconWithText first = beforeToAfterIcons[k];
                    IconWithText second = beforeToAfterIcons[k + 1];
                    IconWithText third = beforeToAfterIcons[k + 2];
                    first.Icon.SetSize(32, 32);
                    second.Icon.SetSize(32, 32);
                    third.Icon.SetSize(32, 32);

                    if (GameSettings.IsConsole)
                    {
                        first.Icon.SetSize(48, 48);
                        second.Icon.SetSize(48, 48);
                        third.Icon.SetSize(48, 48);
                    }

                    first.Layout(IconWithText.Position.Below);
                    second.Layout(IconWithText.Position.Below);
                    third.Layout(IconWithText.Position.Below);
                    first.X = startX;
                    startX += first.GetWidth() + 5;
                    // The arrow is rotated by −90 and centred vertically on the first icon's
                    // image, not its text.
                    UniformScaledGraphic arrow = arrowPool.GetNextObject(16, 16, 1f);
                    arrow.SetGraphicByName("SimpleArrow");
                    arrow.Contents.Rotation = -90;
                    arrows.Add(arrow);
                    addChild(arrow);
                    arrow.X = startX;
                    arrow.Y = (float)(first.Icon.MaxHeight - arrow.Height) / 2f;
                    startX += (int)arrow.Width + 5;
                    second.X = startX;
                    startX += second.GetWidth() + 3;
                    third.X = startX;
                    startX += third.GetWidth() + 20;
                    contentList.Add(first);
                    contentList.Add(second);
                    contentList.Add(third);
                    contentList.Add(arrow);
                }

                // Scroll buttons appear only when there are more than six loots; the left button
                // comes before the boxes and the right one after them, so the loot strip sits
                // between them.
                if (chestLoots != null && chestLoots.Count > 6)
                {
                    addChild(leftButton);
                    addChild(rightButton);
                    leftButton.SetWidth(30);
                    leftButton.SetHeight(50);
                    leftButtonIcon.X = (30 + rightButtonIcon.Width) / 2;
                    leftButtonIcon.Y = (50 - leftButtonIcon.Height) / 2;
                    rightButton.SetWidth(30);
                    rightButton.SetHeight(50);
                    rightButtonIcon.X = (30 - rightButtonIcon.Width) / 2;
                    rightButtonIcon.Y = (50 - rightButtonIcon.Height) / 2;
                    leftButton.X = startX;
                    startX += 35;
                    contentList.Add(leftButton);
                    contentList.Add(rightButton);
                }
                else
                {
                    leftButton.RemoveFromParent();
                    rightButton.RemoveFromParent();
                }

                // Loot boxes are 50×50 with a 5-pixel gap, so each one takes 55 pixels.
                foreach (LootBox loot in loots)
                {
                    loot.X = startX;
                    loot.Layout(50, 50);
                    startX += 55;
                    contentList.Add(loot);
                }

                if (chestLoots != null && chestLoots.Count > 6)
                {
                    rightButton.X = startX;
                    leftButton.Y = (50 - leftButton.Height) / 2;
                    rightButton.Y = (50 - rightButton.Height) / 2;
                    startX += 35;
                }

                if (center)
                {
                    // Centring shifts all content by half the unused width. Example: width 400
                    // with the line ending at X 250 shifts everything 75 pixels right.
                    int spaceOver = (width - startX) / 2;
                    foreach (var item in contentList)
                    {
                        item.X += spaceOver;
                    }

                    text.X = (width - text.TextWidth) / 2f;
                    // Centred header text is instead wrapped across the full width and
                    // centre-aligned, which overrides the measured centring above.
                    if (centered)
                    {
                        text.X = 0;
                        text.TextAreaWidth = width;
                        text.SetText(text.GetText(), text.GetFont(), "center");
                    }
                }
                // Content goes below the header text with a 5-pixel gap, matching GetHeight.
                if (text.TextHeight != 0)
                {
                    foreach (var item in contentList)
                    {
                        item.Y = item.Y + text.TextHeight + 5;
                    }
                }
            }

            /// <summary>
            /// An icon with a caption that shows a coloured tooltip on hover when tooltip data is
            /// set.
            /// </summary>
            private class IconWithText : Drawable
            {
                public enum Position
                {
                    Below,
                    Right
                }

                public UniformScaledGraphic Icon = new UniformScaledGraphic();
                public Drawable Text = new Drawable();
                /// <summary>
                /// Tooltip shown on hover; null means no tooltip. Pooled icons get it set again on
                /// every use.
                /// </summary>
                public ToolTipData Data;

                public IconWithText()
                {
                    Text.MouseEnabled = false;
                    addChild(Icon);
                    addChild(Text);
                    Icon.Events.MouseEnter += ShowTooltip;
                    Icon.Events.MouseExit += HideTooltip;
                }

                /// <summary>
                /// Hiding is unconditional, so leaving any icon hides whatever coloured tooltip is
                /// showing.
                /// </summary>
                private void HideTooltip(Drawable e)
                {
                    GameDialogs.Instance.HideColoredToolTip();
                }

                private void ShowTooltip(Drawable e)
                {
                    if (Data == null)
                    {
                        return;
                    }
                    GameDialogs.Instance.ShowColoredToolTip(Data, ScreenX, ScreenY, null, ColoredGameToolTip.Position.Above);
                }

                /// <summary>
                /// The bottom of whichever ends lower, the caption or the icon image.
                /// </summary>
                public int GetHeight()
                {
                    return (int)Math.Max(Text.Y + Text.TextHeight, Icon.Y + Icon.MaxHeight);
                }

                /// <summary>
                /// The wider of the caption and the icon image, which Layout uses as the width to
                /// centre both within.
                /// </summary>
                public int GetWidth()
                {
                    return Math.Max((int)Text.TextWidth, Icon.MaxWidth);
                }

                public void Layout(Position textPosition)
                {
                    // Below centres the icon and the caption within the wider of the two and puts
                    // the caption 3 pixels under the icon. Right puts the caption 3 pixels after
                    // the icon, centred on it vertically.
                    if (textPosition == Position.Below)
                    {
                        int iconWidth = GetWidth();
                        Icon.X = (iconWidth - Icon.MaxWidth) / 2;
                        Text.X = (iconWidth - Text.TextWidth) / 2f;
                        Text.Y = Icon.Y + Icon.MaxHeight + 3;
                    }
                    else if (textPosition == Position.Right)
                    {
                        Text.X = Icon.X + Icon.MaxWidth + 3f;
                        Text.Y = Icon.Y + (Icon.MaxHeight - Text.TextHeight) / 2f;
                    }
                }
            }

            /// <summary>
            /// One loot slot: a buff loot shows a card graphic with a buff tooltip on hover, and
            /// any other loot shows an equipment box.
            /// </summary>
            private class LootBox : Drawable
            {
                private CrusadersGameController controller;
                private ChestLootDetails lootDef;
                /// <summary>
                /// The last Layout size, kept so that the hover handler can run Layout again to
                /// place the tooltip.
                /// </summary>
                private int width;
                private int height;

                private HeroEquipmentBox box = new HeroEquipmentBox(null, null);
                private UniformScaledGraphic graphic = new UniformScaledGraphic();
                private FreeBuffDisplay tooltip = new FreeBuffDisplay();

                public LootBox(CrusadersGameController controller)
                {
                    this.controller = controller;
                    graphic.Events.MouseEnter += Graphic_MouseOver;
                    graphic.Events.MouseExit += Graphic_MouseExit;
                    tooltip.MouseChildren = false;
                    tooltip.MouseEnabled = false;

                    // The equipment box is shifted 5 pixels up and left of the slot.
                    box.Y = -5f;
                    box.X = -5f;
                }

                private void Graphic_MouseExit(Drawable e)
                {
                    tooltip.RemoveFromParent();
                }

                /// <summary>
                /// Shows the tooltip only when the loot's buff ID is in the data set; a missing
                /// loot falls back to ID −1. The tooltip is added to the UI layer so it can draw
                /// outside this row, and Layout runs again because it only places the tooltip once
                /// it has a parent.
                /// </summary>
                private void Graphic_MouseOver(Drawable e)
                {
                    var def = CrusadersGameDataSet.Instance.GetBuffDefByID(lootDef != null ? lootDef.AddActiveBuffID : -1);
                    if (def == null)
                    {
                        return;
                    }
                    DialogManager.Instance.GetUILayer().addChild(tooltip);
                    tooltip.Init(def);
                    this.Layout(width, height);
                }

                /// <summary>
                /// A positive buff ID picks the card graphic and detaches the equipment box;
                /// otherwise the equipment box is filled and the graphic detached. Only one of the
                /// two is attached.
                /// </summary>
                public void Init(ChestLootDetails loot)
                {
                    lootDef = loot;
                    graphic.SetGraphicByID(loot.CardGraphic);
                    if (loot.AddActiveBuffID > 0)
                    {
                        addChild(graphic);
                        box.RemoveFromParent();
                        return;
                    }
                    box.Init(loot);
                    addChild(box);
                    graphic.RemoveFromParent();
                }

                public void Layout(int itemWidth, int itemHeight)
                {
                    width = itemWidth;
                    height = itemHeight;
                    box.Layout(itemWidth, itemHeight);
                    graphic.SetSize(itemWidth, itemHeight);
                    tooltip.Layout();
                    // The tooltip lives on the UI layer, so it is placed in screen coordinates:
                    // centred over the slot and 12 pixels above it.
                    if (tooltip.HasParent)
                    {
                        tooltip.X = ScreenX + (itemWidth - tooltip.FixedWidth) / 2;
                        tooltip.Y = ScreenY + -tooltip.FixedHeight - 12;
                        // Near the top of the screen the tooltip is pinned at Y 17 and moved left
                        // by half its width plus 25; it is then kept at X 18 or more.
                        if (tooltip.ScreenY < 17)
                        {
                            tooltip.Y = 17;
                            tooltip.X = tooltip.X - tooltip.FixedWidth / 2 - 25;
                        }
                        if (tooltip.ScreenX < 18)
                        {
                            tooltip.X = 18;
                        }
                    }
                }
            }
        }
    }
}
