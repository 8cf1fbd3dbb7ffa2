using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.BlessingsStore;
using CrusadersGame.Dialogs.Event.ContentDisplays;
using CrusadersGame.Dialogs.Referrals;
using CrusadersGame.Dialogs.Shop;
using CrusadersGame.Dialogs.SoftReset;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using Xunit;

namespace Game.Tests
{
    public class DialogsTests
    {
        // As the game manager does at start: settings (whose host is the local server stand-in),
        // the 2D camera and the root of the drawable tree, once.
        static DialogsTests()
        {
            CrusadersGame.GameSettings.Instance.Load();
            var camera = new GameObject("2D Camera");
            camera.AddComponent<Camera>();
            EngineSettings.Default2DCamera = camera.AddComponent<OrthoCamera>();
            if (Drawable.Root == null)
                Drawable.SetRoot(new Drawable());
        }

        // A new player as the server stand-in serves it, its definitions and starting details read
        // through the call that reads the server's answer, on the first adventure, holding favor Favor;
        // returns the details read.
        static Dictionary<string, object> LoadNewPlayer(string extraDefines = null, object extra = null, double favor = 0)
        {
            var path = Path.Combine(System.AppContext.BaseDirectory, "../../../../../stubs/GameServer/definitions.json");
            var json = (Dictionary<string, object>)MiniJSON.Json.Deserialize(File.ReadAllText(path));
            var defines = (Dictionary<string, object>)json["definitions"];
            if (extraDefines != null)
                defines[extraDefines] = extra;
            var details = (Dictionary<string, object>)json["new_player"];
            details["current_adventure_id"] = 1L;
            details["adventure_data"] = new Dictionary<string, object> { { "gold_growth_rate", 2.0 }, { "currency_growth_rate", 1.25 }, { "first_currency", 163840.0 } };
            ((Dictionary<string, object>)((List<object>)details["reset_currencies"])[0])["current_amount"] = favor;
            UserData.Instance.ResetData();
            UserData.Instance.ReadUserData(new Dictionary<string, object> { { "defines", defines }, { "details", details } });
            return details;
        }

        internal static T Child<T>(Drawable parent) where T : Drawable
        {
            return Enumerable.Range(0, parent.NumChildren).Select(parent.getChildAt).OfType<T>().First();
        }

        static T Descendant<T>(Drawable parent, System.Func<T, bool> match = null) where T : Drawable
        {
            return parent is T t && (match == null || match(t)) ? t : Enumerable.Range(0, parent.NumChildren).Select(i => Descendant(parent.getChildAt(i), match)).FirstOrDefault(d => d != null);
        }

        // A click at the middle of Target as the mouse gives it: press, release and click on the
        // drawable on top at that point under Top, a tree at the origin (the hit test takes the
        // engine's y, which grows upward, where the tree's grows downward).
        static void Click(Drawable top, Drawable target)
        {
            var at = target.ScreenBounds.center;
            var hit = top.GetTopDrawableUnderCoord((int)at.x, -(int)at.y);
            hit.Events.FireMouseDown();
            hit.Events.FireMouseUp();
            hit.Events.FireMouseClick();
        }

        [Fact]
        public void RedeemCodeShorterThanACodeKeepsSubmitDisabled()
        {
            var display = new RedeemCodeDisplay();
            var submit = Child<DrawableButton>(display);

            display.redeemCode = "ABCD-EFGH-IJK";
            display.OnGUI();
            Assert.False(submit.Enabled);

            display.redeemCode = "ABCD-EFGH-IJKL-MNOP";
            display.OnGUI();
            Assert.True(submit.Enabled);
        }

        // Built with an empty no-text, the holder shows the accept button alone; with one, both.
        [Fact]
        public void ResponseButtonsWithoutNoTextShowOnlyAccept()
        {
            var single = new ResponseButtonsHolder("Ok", "");
            Assert.Equal(new Drawable[] { single.AcceptButton }, Enumerable.Range(0, single.NumChildren).Select(single.getChildAt));

            var pair = new ResponseButtonsHolder("Yes", "Cancel");
            Assert.Equal(2, pair.NumChildren);
            Assert.Same(pair, pair.RefuseButton.Parent);
        }

        [Fact]
        public void ReferralToAnInvalidEmailCannotBeSent()
        {
            var reward = new ReferralRewardDef();
            reward.ReadData(new Dictionary<string, object>
            {
                { "id", 1L }, { "expiry_in_seconds", 3600L }, { "properties", new Dictionary<string, object> { { "max_referrals", 5L } } },
                { "reward_descriptions", new List<object> { "50 gems", "a gold chest" } },
                { "rewards", new List<object> { new List<object>(), new List<object>() } },
                { "reward_requirements", new List<object> { new List<object>(), new List<object> { new Dictionary<string, object> { { "condition", "adventures_completed" }, { "count", 2L } } } } },
            });
            var promo = new MarketingPromotionDef();
            promo.ReadData(new Dictionary<string, object> { { "promo_id", 1L }, { "seconds_left", 3600L } });
            // The recruit dialog's panel, as the dialog shows it (the dialog also asks the server
            // for the player's referrals, which no server answers here).
            var panel = new RecruitPanel("friend@email.com");
            panel.Init(reward, promo);
            var email = Child<TextField>(panel);
            var send = Child<DrawableButton>(panel);

            email.SetText("friend.example.org");
            panel.Update(0.1f);
            Assert.False(send.Enabled);

            email.SetText("friend@email.com");
            panel.Update(0.1f);
            Assert.False(send.Enabled);

            email.SetText("friend@example.org");
            panel.Update(0.1f);
            Assert.True(send.Enabled);
        }

        // The event dialog's specializations box for an event that names one specialization (the
        // served festival's list cut to its first): that one is shown.
        [Fact]
        public void EventWithOneSpecializationShowsIt()
        {
            LoadNewPlayer();
            var festival = UserData.Instance.SpecialEvents.GetActiveEvent();
            festival.Specializations.RemoveRange(1, festival.Specializations.Count - 1);
            var display = new EventUpgradeDisplay(EventContentDisplay.Context.Specialization);

            display.Init(festival);
            display.Layout(345, 115);

            var box = Child<EventContentIconBox>(display);
            Assert.Same(festival.Specializations[0], box.Def);
        }

        // The event dialog's achievements box for the served festival, which names one
        // achievement: the progress counts that one, not the four boxes the display holds.
        [Fact]
        public void EventProgressCountsOnlyTheShownAchievements()
        {
            LoadNewPlayer();
            var controller = new CrusadersGameScreen(null, null).gameController;
            controller.Init(UserData.Instance);
            UserData.Instance.InitActive(controller);
            try
            {
                var festival = UserData.Instance.SpecialEvents.GetActiveEvent();
                var display = new EventAchievementDisplay();

                display.Init(festival);

                Assert.Equal(festival.Achievements.Count, display.CheckBoxesForCompletion().Second);
            }
            finally
            {
                UserData.Instance.ResetActive(controller);
            }
        }

        [Fact]
        public void SoftResetWarningConfirmedAsksForTheResetOnce()
        {
            LoadNewPlayer();
            var info = new UserResetHandler.ResetInfo { AdventureBeforeReset = CrusadersGameDataSet.Instance.GetAdventureDefByID(1), ResetCurrency = 40 };
            var answers = new List<bool>();
            var dialog = new SoftResetWarningDialog(new Drawable());
            dialog.Show(info, answers.Add, false);

            dialog.ClickedOK();
            Assert.Equal(new[] { true }, answers);
            var buttons = Enumerable.Range(0, dialog.NumChildren).Select(dialog.getChildAt).OfType<DrawableButton>().ToList();
            Assert.Equal(2, buttons.Count);
            Assert.All(buttons, b => Assert.False(b.Enabled));
            dialog.Hide(true);
        }

        [Fact]
        public void BlessingBoughtSpendsItsFavor()
        {
            // The server stand-in keeps the same player, and the client's host is the server.
            var details = LoadNewPlayer(favor: 1000);
            string state = Path.GetTempFileName();
            File.WriteAllText(state, MiniJSON.Json.Serialize(new Dictionary<string, object> { { "details", details } }));
            var calls = new ConcurrentQueue<string>();
            var server = StartTests.StartServer(calls, state);
            CrusadersGame.GameSettings.Instance.Load();
            var controller = new CrusadersGameScreen(null, null).gameController;
            controller.Init(UserData.Instance);
            UserData.Instance.InitActive(controller);
            var dialog = new BlessingsStoreDialog(new Drawable());
            bool bought = false;
            UserEventDispatcher.EventHandler onBought = u => bought = true;
            UserData.Instance.EventDispatcher.ResetUpgradePurchased += onBought;
            try
            {
                dialog.Show(controller);
                var favor = UserData.Instance.ObjectiveHandler.ResetCurrency;
                var item = Descendant<BlessingsUpgradeItem>(dialog);

                item.BuyButtonClicked();
                // As the engine's frames do: the reply's callback, then the frame that reads it.
                for (var clock = Stopwatch.StartNew(); !bought && clock.Elapsed.TotalSeconds < 10; System.Threading.Thread.Sleep(20))
                {
                    BestHTTP.HTTPManager.OnUpdate();
                    EnterFrameManager.Instance.EnterFrame(0.02f, 0.02f);
                }

                Assert.True(bought);
                Assert.Equal(992, favor.CurrentAmount);
                Assert.Equal(8, favor.AmountSpent);
                Assert.Equal(1, item.ResetUpgradeDef.Progress);
            }
            finally
            {
                UserData.Instance.EventDispatcher.ResetUpgradePurchased -= onBought;
                dialog.Hide(true);
                UserData.Instance.ResetActive(controller);
                server.Kill();
                server.WaitForExit();
                File.Delete(state);
            }
        }

        // A conversion that the server stand-in refuses (Glory converts to nothing there) leaves
        // both balances as they were.
        [Fact]
        public void RefusedConversionKeepsBothBalances()
        {
            var currencies = new List<object> { new Dictionary<string, object> { { "id", 1L }, { "name", "Favor" } }, new Dictionary<string, object> { { "id", 2L }, { "name", "Glory" } } };
            string state = Path.GetTempFileName();
            File.WriteAllText(state, MiniJSON.Json.Serialize(new Dictionary<string, object> { { "details", LoadNewPlayer("reset_currency_defines", currencies, 1000) } }));
            var server = StartTests.StartServer(new ConcurrentQueue<string>(), state);
            CrusadersGame.GameSettings.Instance.Load();
            // As in the game, where the blessings store converts.
            var controller = new CrusadersGameScreen(null, null).gameController;
            controller.Init(UserData.Instance);
            UserData.Instance.InitActive(controller);
            var favor = UserData.Instance.ResetCurrencyHandler.GetResetCurrencyByID(1);
            var glory = UserData.Instance.ResetCurrencyHandler.GetResetCurrencyByID(2);
            glory.CurrentAmount = 500;
            try
            {
                UserData.Instance.ResetCurrencyHandler.ConvertResetCurrency(2, 1);
                for (var clock = Stopwatch.StartNew(); glory.CurrentAmount == 0 && clock.Elapsed.TotalSeconds < 10; System.Threading.Thread.Sleep(20))
                {
                    BestHTTP.HTTPManager.OnUpdate();
                    EnterFrameManager.Instance.EnterFrame(0.02f, 0.02f);
                }
                Assert.Equal((500.0, 0.0, 1000.0), (glory.CurrentAmount, glory.AmountSpent, favor.CurrentAmount));
            }
            finally
            {
                CrusadersGameDataSet.Instance.ResetCurrencyDefines.RemoveAll(d => d.ID == 2);
                UserData.Instance.ResetActive(controller);
                server.Kill();
                server.WaitForExit();
                File.Delete(state);
            }
        }

        // The chest dialog's open call against the server stand-in: the count the client shows drops by the chest opened.
        [Fact]
        public void OpenedChestLowersTheChestCount()
        {
            var details = LoadNewPlayer();
            details["chests"] = new Dictionary<string, object> { { "1", 2L } };
            string state = Path.GetTempFileName();
            File.WriteAllText(state, MiniJSON.Json.Serialize(new Dictionary<string, object> { { "details", details } }));
            var calls = new ConcurrentQueue<string>();
            var server = StartTests.StartServer(calls, state);
            CrusadersGame.GameSettings.Instance.Load();
            UserData.Instance.ChestHandler.SetChestCount(1, 2);
            var controller = new CrusadersGameScreen(null, null).gameController;
            controller.Init(UserData.Instance);
            UserData.Instance.InitActive(controller);
            try
            {
                List<UserLootHandler.ChestLootDetails> loot = null;
                UserData.Instance.LootHandler.OpenGenericChest(CrusadersGameDataSet.Instance.GetChestTypeDefByID(1), 1, l => loot = l);
                for (var clock = Stopwatch.StartNew(); loot == null && clock.Elapsed.TotalSeconds < 10; System.Threading.Thread.Sleep(20))
                {
                    BestHTTP.HTTPManager.OnUpdate();
                    EnterFrameManager.Instance.EnterFrame(0.02f, 0.02f);
                }

                Assert.True(loot != null, string.Join("\n", calls));
                Assert.Single(loot);
                Assert.Equal(1, UserData.Instance.ChestHandler.GetChestCount(1, UserChestHandler.PackMode.AllChests));
            }
            finally
            {
                UserData.Instance.ResetActive(controller);
                server.Kill();
                server.WaitForExit();
                File.Delete(state);
            }
        }

        // The actions that come with a chest's answer are applied once: boss loot of 5 rubies,
        // granted at once, gives 5.
        [Fact]
        public void ChestAnswerActionsAreAppliedOnce()
        {
            LoadNewPlayer();
            var controller = new CrusadersGameScreen(null, null).gameController;
            controller.Init(UserData.Instance);
            UserData.Instance.InitActive(controller);
            try
            {
                int rubies = UserData.Instance.RedRubies;
                var bossLoot = new Dictionary<string, object> { { "add_soft_currency", 5L }, { "show_present", false } };
                UserData.Instance.LootHandler.ProcessChestLoot(new Dictionary<string, object>
                {
                    { "actions", new List<object> { new Dictionary<string, object> { { "action", "award_boss_loot" }, { "loot", new List<object> { bossLoot } } } } },
                });
                Assert.Equal(rubies + 5, UserData.Instance.RedRubies);
            }
            finally
            {
                UserData.Instance.ResetActive(controller);
            }
        }

        [Fact]
        public void OpeningAChestAddsItsCards()
        {
            LoadNewPlayer();
            // The chest is opened by a player who holds no loot yet (the stand-in's new player holds Aria's six pieces).
            UserData.Instance.LootHandler.ReadData(new Dictionary<string, object> { { "loot", new List<object>() } });
            var controller = new CrusadersGameScreen(null, null).gameController;
            // The game only lends the chest dialog its time scale; building it would start loading.
            controller.Game = (CrusadersGame.Game)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(CrusadersGame.Game));
            controller.Game.CurrentTimeScaleMultiplier = 1;
            // IdleGameManager hands the game its time-scale hook, which the dialog calls.
            controller.Game.TimeScaleMult = mult => { };
            var loot = UserData.Instance.LootHandler.ProcessChestLoot(new Dictionary<string, object>
            {
                { "loot_details", new List<object> { new Dictionary<string, object> { { "add_item_id", 1L }, { "rarity", 1L } } } },
            });
            // The card's back is a frame of the UI sheet that the game loads at start.
            GraphicFactory.Instance.LoadFromResource<SpriteSheetLoader>("sharedUI", false, false, true);
            var dialog = new OpenChestDialog(new Drawable());
            dialog.Show(controller);
            dialog.LootDataReceived(loot);
            for (int i = 0; i < 60; i++) EnterFrameManager.Instance.EnterFrame(0.1f, 0.1f);
            Assert.Empty(UserData.Instance.LootHandler.CurrentLoot);

            // The player turns the card with a click on it, then clicks Done, which shows once it is turned.
            Click(dialog, Descendant<CrusadersGame.GameScreen.Loot.ChestCard>(dialog));
            for (int i = 0; i < 30; i++) EnterFrameManager.Instance.EnterFrame(0.1f, 0.1f);
            var done = Descendant<DrawableButton>(dialog, b => b.Text.GetText() == "Done");
            Assert.NotNull(done);
            Click(dialog, done);
            Assert.Equal(new[] { 1 }, UserData.Instance.LootHandler.CurrentLoot.Select(l => l.ID));
            dialog.Hide(true);
            // Nothing the cards left running breaks the frames that follow (the loop is shared).
            for (int i = 0; i < 5; i++) EnterFrameManager.Instance.EnterFrame(0.5f, 0.5f);
        }

        // The news dialog's changelog list (a class of the game's own) with the served entries,
        // laid out Layouts times at 400x60 (the rows, 50 high here, overflow it), as its dialog does on each show.
        static Drawable ChangelogList(int layouts)
        {
            LoadNewPlayer();
            var list = (Drawable)System.Activator.CreateInstance(typeof(ResponseButtonsHolder).Assembly.GetType("CrusadersGame.Dialogs.ChangelogList"));
            for (int i = 0; i < layouts; i++)
                list.GetType().GetMethod("Layout").Invoke(list, new object[] { 400, 60 });
            return list;
        }

        // How far the list has scrolled a second after a flick on Target (the list's mask, or a row's
        // background).
        static float FlickScroll(Drawable list, Drawable target)
        {
            target.Events.FireMouseFlick(new Vector2(0, -1));
            for (int i = 0; i < 10; i++) EnterFrameManager.Instance.EnterFrame(0.1f, 0.1f);
            var pane = list.getChildAt(1);
            return (float)pane.GetType().GetProperty("CurrentScrollAmount").GetValue(pane);
        }

        static Drawable FirstRowBackground(Drawable list) => ((Drawable)list.getChildAt(1)).getChildAt(0).getChildAt(0).getChildAt(0);

        // A row the list takes again from its pool scrolls it once a flick, as a new row does.
        [Fact]
        public void ReusedChangelogRowScrollsOnceAFlick()
        {
            var fresh = ChangelogList(1);
            var reused = ChangelogList(2);
            Assert.Equal(FlickScroll(fresh, FirstRowBackground(fresh)), FlickScroll(reused, FirstRowBackground(reused)));
        }

        // The list's mask, under all its rows, scrolls it once a flick, as a row does.
        [Fact]
        public void ChangelogMaskScrollsOnceAFlick()
        {
            var byMask = ChangelogList(1);
            var byRow = ChangelogList(1);
            Assert.Equal(FlickScroll(byRow, FirstRowBackground(byRow)), FlickScroll(byMask, byMask.getChildAt(0)));
        }

        // A chest tile whose count is 0 opens nothing, by the mouse or by the gamepad's A; with a chest it opens by both.
        [Fact]
        public void ChestTileOpensOnlyWithAChest()
        {
            LoadNewPlayer();
            var tile = new CrusadersGame.Dialogs.OpenChest.ChestInfo();
            int opened = 0;
            tile.OpenClicked = d => opened++;
            var gold = new CrusadersGame.Dialogs.OpenChest.ChestScroll.ChestScrollDetails { Def = CrusadersGameDataSet.Instance.GetChestTypeDefByID(2) };
            var highlight = Enumerable.Range(0, tile.NumChildren).Select(tile.getChildAt).Last();

            tile.SetChestType(gold, 0);
            highlight.Events.FireMouseClick();
            tile.OnGamepadButton(UnityGameEngine.GamePad.GamepadButton.A, UnityGameEngine.GamePad.GamepadButtonMode.Down);
            Assert.Equal(0, opened);

            tile.SetChestType(gold, 1);
            highlight.Events.FireMouseClick();
            tile.OnGamepadButton(UnityGameEngine.GamePad.GamepadButton.A, UnityGameEngine.GamePad.GamepadButtonMode.Down);
            Assert.Equal(2, opened);
        }

        // Two chests opened at once with three cards: the second chest brings the card left over,
        // and the close button shows once all three have landed.
        [Fact]
        public void MultiChestShowsEveryCardAndItsCloseButton()
        {
            LoadNewPlayer();
            UserData.Instance.LootHandler.ReadData(new Dictionary<string, object> { { "loot", new List<object>() } });
            var loot = UserData.Instance.LootHandler.ProcessChestLoot(new Dictionary<string, object>
            {
                { "loot_details", new List<object> { 1L, 2L, 3L }.Select(id => (object)new Dictionary<string, object> { { "add_item_id", id }, { "rarity", 1L } }).ToList() },
            });
            GraphicFactory.Instance.LoadFromResource<SpriteSheetLoader>("sharedUI", false, false, true);
            var dialog = new MultiChestOpenDialog(new Drawable());
            dialog.Show(CrusadersGameDataSet.Instance.GetChestTypeDefByID(1), 2, loot, null);
            for (int i = 0; i < 100; i++)
            {
                EnterFrameManager.Instance.EnterFrame(0.1f, 0.1f);
                dialog.Update(0.1f);
            }
            var close = Enumerable.Range(0, dialog.NumChildren).Select(dialog.getChildAt).OfType<DrawableButton>().Single();
            Assert.True(close.Visible);
            dialog.Hide(true);
            for (int i = 0; i < 5; i++) EnterFrameManager.Instance.EnterFrame(0.5f, 0.5f);
        }
    }
}
