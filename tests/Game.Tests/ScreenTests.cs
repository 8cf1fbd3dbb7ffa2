using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using Xunit;

namespace Game.Tests
{
    // The battle as the game starts it: definitions and player read, the screen built, its controller
    // started on the player's adventure, then driven frame by frame as the player loop does.
    public class ScreenTests : IDisposable
    {
        const string Defines = @"{
            'game_rule_defines': [{'id': 1, 'rule_name': 'click_damage_settings', 'rule': {'base_cost': 5, 'base_power': 1, 'cost_curve': 1.07, 'power_curve': 1.05}}],
            'attack_defines': [{'id': 1, 'name': 'Strike', 'target': 'front', 'damage_modifier': 1, 'num_targets': 1, 'cooldown': 2, 'animations': [{'type': 'melee_attack'}]},
                {'id': 3, 'name': 'Claw', 'target': 'front', 'damage_modifier': 1, 'num_targets': 1, 'cooldown': 3, 'animations': [{'type': 'melee_attack'}]}],
            'hero_defines': [{'id': 1, 'name': 'Aria', 'seat_id': 1, 'base_cost': 5, 'base_damage': 60, 'base_health': 400, 'base_attack_id': 1,
                'tags': [], 'cost_curves': {'1': 1.07}, 'health_curves': {'1': 1.02}, 'properties': {}}],
            'monster_defines': [{'id': 1, 'name': 'Kobold', 'health_modifier': 1, 'gold_modifier': 1, 'damage_modifier': 1, 'speed_modifier': 1, 'attack_id': 3, 'tags': [], 'properties': {}},
                {'id': 3, 'name': 'Ogre', 'health_modifier': 2, 'gold_modifier': 10, 'damage_modifier': 1, 'speed_modifier': 1, 'attack_id': 3, 'tags': ['boss'], 'properties': {}}],
            'campaign_defines': [{'id': 1, 'name': 'Road', 'requirements': [], 'game_changes': []}],
            'adventure_defines': [{'id': 1, 'name': 'Ogres', 'campaign_id': 1, 'area_set_id': 1, 'game_changes': [], 'requirements': [], 'costs': [],
                'objectives': [{'condition': 'reach_area', 'area': 10}]}],
            'area_set_defines': [{'id': 1}],
            'quest_defines': [{'id': 1, 'type': 2, 'goal_amount': 3}, {'id': 2, 'type': 3, 'goal_amount': 1}],
            'adventure_area_defines': [AREAS],
            'background_defines': [{'id': 1}],
            'effect_defines': [{'id': 1, 'effect_keys': [{'effect_string': 'hero_dps_multiplier_mult,25'}]}],
            'chest_type_defines': [{'id': 1, 'name': 'Silver Chest', 'graphic_id': 1, 'details': {}}],
            'loot_defines': [{'id': 1, 'effects': []}, {'id': 2, 'effects': []}, {'id': 3, 'effects': []}, {'id': 4, 'effects': []}]
        }";

        const string Player = @"{'details': {'current_adventure_id': 1, 'current_area': AREA, 'highest_area': AREA, 'gold': '1000', 'click_level': 1,
            'heroes': [{'hero_id': 1, 'level': 1, 'owned': 1, 'in_seat': 1, 'upgrades': []}], 'formation': [1], 'stats': {'ForcedTutorialDone': 1},
            'seconds_since_last_save': 0, 'chests': {}, 'buffs': [], 'loot': []}}";

        const float Frame = 1 / 30f;
        // Built once and reused on every start, as the game does with its screen.
        static CrusadersGameScreen screen;
        CrusadersGameController game;
        ActiveCampaignData Campaign { get { return game.ActiveCampaignData; } }

        // Areas 1-4 ask for three kills, area 5 is the boss area with an ogre wave.
        static readonly string Areas = string.Join(",", Enumerable.Range(1, 5).Select(id => "{'id': " + id + ", 'area_set_id': 1, 'background_id': 1, 'monsters': [1], "
            + (id == 5 ? "'quest_id': 2, 'waves': [[3]], 'loot_drops': 1" : "'quest_id': 1") + ", 'properties': {'spawn_time': 1, 'min_spawns': 1, 'max_spawns': 2}}"));

        static Dictionary<string, object> Json(string text)
        {
            return (Dictionary<string, object>)MiniJSON.Json.Deserialize(text.Replace('\'', '"'));
        }

        readonly int screenWidth = EngineSettings.ScreenWidth, screenHeight = EngineSettings.ScreenHeight;
        readonly Action<Exception> onException = EnterFrameManager.Instance.OnException;
        readonly CrusadersGame.Game gameRef = UserData.Instance.GameRef;

        public ScreenTests()
        {
            Boot(1);
        }

        void Boot(int area)
        {
            EngineSettings.ScreenWidth = 1920;
            EngineSettings.ScreenHeight = 1080;
            CrusadersGameDataSet.Instance.ReadData(Json(Defines.Replace("AREAS", Areas)));
            if (screen == null)
            {
                UserData.Instance.ResetData();
                screen = new CrusadersGameScreen(null, null);
            }
            UserData.Instance.ReadUserData(Json(Player.Replace("AREA", "" + area)));
            game = screen.gameController;
            // The game object only lends its time scale to the battle here; building it would start the loading screen.
            var owner = (CrusadersGame.Game)RuntimeHelpers.GetUninitializedObject(typeof(CrusadersGame.Game));
            owner.CurrentTimeScaleMultiplier = 1;
            game.Init(UserData.Instance);
            game.Game = owner;
            UserData.Instance.GameRef = owner;
            UserData.Instance.InitActive(game);
            Campaign.InitActive();
            game.Start();
            screen.Resize(1920, 1080);
            // A started game reports a failing frame callback and goes on (a reply left over from another test ends up here).
            EnterFrameManager.Instance.OnException = e => Console.WriteLine(e);
        }

        // As a reload does: the campaign leaves the battle, the controller tears it down and events stay off until the next read.
        public void Dispose()
        {
            Campaign.ResetActive();
            game.Clear();
            Campaign.EventDispatcher.Active = false;
            EngineSettings.ScreenWidth = screenWidth;
            EngineSettings.ScreenHeight = screenHeight;
            EnterFrameManager.Instance.OnException = onException;
            UserData.Instance.GameRef = gameRef;
        }

        bool RunUntil(Func<bool> done, float seconds = 60)
        {
            for (float t = 0; t < seconds; t += Frame)
            {
                if (done())
                    return true;
                Drawable.DoQueuedFrameEvents();
                EnterFrameManager.Instance.EnterFrame(Frame, Frame);
                screen.Update(Frame);
                Drawable.DoDrawableUpdate(Frame, false);
                EnterFrameManager.Instance.PostFrame(Frame, Frame);
            }
            return done();
        }

        Monster Front { get { return game.Area.ActiveMonsters.Where(m => m.IsAlive).OrderBy(m => m.X).FirstOrDefault(); } }

        [Fact]
        public void HeroAttackHitsTheFrontMonsterAndAKillPaysGold()
        {
            Monster front = null, hit = null;
            Assert.True(RunUntil(() =>
            {
                hit = game.Area.ActiveMonsters.FirstOrDefault(m => m.Health < m.MaxHealth);
                if (hit == null)
                    front = Front;
                return hit != null;
            }));
            Assert.Same(front, hit);

            Assert.True(RunUntil(() => game.Area.AreaLevel.QuestRemaining < 3));
            double gold = Campaign.Gold;
            // The dropped gold counts once it is picked up off the ground, as a mouse-over does.
            Assert.True(RunUntil(() =>
            {
                game.GooberManager.PickupAllActiveGoobers();
                return Campaign.Gold > gold;
            }, 10));
        }

        [Fact]
        public void AClickDamagesTheMonsterAndIgnoresADeadOne()
        {
            Assert.True(RunUntil(() => Front != null && !Front.Transitioning));
            Monster monster = Front;
            double health = monster.Health;
            game.Area.MonsterClicked(monster);
            Assert.Contains(health - monster.Health, new[] { Campaign.ClickDamage, Campaign.ClickDamage * Campaign.CritMultiplier });

            Assert.True(RunUntil(() =>
            {
                game.Area.MonsterClicked(monster);
                return !monster.IsAlive;
            }));
            double gold = Campaign.Gold;
            game.Area.MonsterClicked(monster);
            Assert.Equal(gold, Campaign.Gold);
        }

        [Fact]
        public void AKillWhoseDeathSpawnFindsNoRoomStillEnds()
        {
            Assert.True(RunUntil(() => Front != null && !Front.Transitioning));
            Monster monster = Front;
            var spawns = monster.MonsterDef.SpawnsOnDeath;
            // The monster brings another on death, but the field is full, so none comes.
            monster.MonsterDef.SpawnsOnDeath = new Dictionary<string, object> { { "monster_id", 1 } };
            bool killed = false;
            Action<Monster, Monster.LastHitInfo, bool> onKilled = (m, blow, deactivate) => killed = true;
            monster.OnKilled += onKilled;
            int limit = game.CurrentRules.ActiveMonsterLimit;
            game.CurrentRules.ActiveMonsterLimit = game.Area.ActiveMonsters.Count();
            try
            {
                Assert.True(RunUntil(() =>
                {
                    if (monster.IsAlive)
                        game.Area.MonsterClicked(monster);
                    return killed;
                }));
            }
            finally
            {
                game.CurrentRules.ActiveMonsterLimit = limit;
                monster.MonsterDef.SpawnsOnDeath = spawns;
                monster.OnKilled -= onKilled;
            }
        }

        [Fact]
        public void LevellingAHeroCostsGoldAndRaisesItsDPSUnlessGoldIsShort()
        {
            Hero hero = Campaign.HeroHandler.GetHeroByID(1);
            double dps = hero.DPS, cost = hero.FutureLevelCost(10);
            hero.BulkLevelUp(10);
            Assert.Equal(11, hero.Level);
            Assert.Equal(1000 - cost, Campaign.Gold, 6);
            Assert.True(RunUntil(() => hero.DPS > dps, 1));

            hero.BulkLevelUp(500);
            Assert.Equal(11, hero.Level);
            Assert.Equal(1000 - cost, Campaign.Gold, 6);
        }

        // Twitch chat's "!level 1 max" buys every level of Aria's that the gold pays for.
        [Fact]
        public void ChatLevelMaxBuysEveryLevelTheGoldPaysFor()
        {
            Hero hero = Campaign.HeroHandler.GetHeroByID(1);
            var command = new TwitchPlays.LevelCommand(game);
            command.Init("ann", new[] { "level", "1", "max" });
            command.Run();
            Assert.True(command.Success);
            Assert.True(hero.Level > 2 && Campaign.Gold < hero.LevelCost);
        }

        [Fact]
        public void TheDPSShownAtOnceDuringACountUpStaysShown()
        {
            var topBar = screen.UIController.TopBar;
            var display = topBar.DPSMenuDisplay.DPSDisplay;
            var dpsText = DialogsTests.Child<CrusadersGame.GameScreen.UIComponents.CountingText>(display);
            // A DPS rise counts up; a refresh of the top bar (as an area change does) sets the campaign's DPS at once.
            Assert.True(RunUntil(() => Campaign.AttackBasedDPS > 0, 1));
            topBar.UpdateDPS(Campaign.AttackBasedDPS * 10, true);
            RunUntil(() => false, 0.5f);
            topBar.UpdateDisplay(Campaign);
            RunUntil(() => false, 2);
            Assert.Equal(UnityGameEngine.Utilities.Utils.FormatBigNumber(Campaign.AttackBasedDPS), dpsText.GetText());
        }

        [Fact]
        public void CompletingTheQuestOpensTheNextArea()
        {
            Assert.Equal(1, Campaign.HighestAvailableAreaLevel);
            Assert.True(RunUntil(() => game.Area.AreaLevel.IsComplete));
            Assert.Equal(2, Campaign.HighestAvailableAreaLevel);

            game.Area.GotoNextArea(true);
            Assert.True(RunUntil(() => Campaign.CurrentAreaLevel == 2 && !game.Transistioning));
            Assert.True(RunUntil(() => game.Area.Active));
            Assert.False(game.Area.AreaLevel.IsComplete);
        }

        [Fact]
        public void APathReportsWhereItStandsAndHowFarAlongItIs()
        {
            var path = new CrusadersGame.GameUtils.Path();
            path.AddNode(new UnityEngine.Vector2(100, 50));
            path.AddNode(new UnityEngine.Vector2(0, 50));
            path.AddNode(new UnityEngine.Vector2(0, 0));
            path.Move(40);
            // A monster that stands still is aimed at where it stands; a look or a step ending on a corner gives the corner.
            Assert.Equal(new UnityEngine.Vector2(60, 50), path.GetPositionIn(0));
            Assert.Equal(new UnityEngine.Vector2(0, 50), path.GetPositionIn(60));
            Assert.Equal(new UnityEngine.Vector2(0, 50), path.Move(60));
            Assert.Equal(100 / 150f, path.PercentAlongPath, 4);
        }

        [Fact]
        public void AFollowerSystemOutlivesTheParticlesThatSpawnIt()
        {
            var rain = new CrusadersGame.GameScreen.VisualEffects.ParticleSystem { TimeToLive = 0.5f };
            var splash = new CrusadersGame.GameScreen.VisualEffects.ParticleSystem { TimeToLive = 0.2f };
            rain.SetParticleGraphic("Effect_Rain");
            splash.SetParticleGraphic("Effect_Rain_Splash");
            rain.AddParticleFinishSpawner(splash);
            bool splashDone = false;
            splash.OnFinished = ps => splashDone = true;
            rain.Activate();
            RunUntil(() => false, 0.3f);
            // Stopped with drops still falling: their splashes come later and are still played out.
            rain.Deactivate();
            Assert.True(RunUntil(() => rain.FullyInactive, 2));
            Assert.False(splashDone);
            Assert.True(RunUntil(() => splash.FullyInactive && splashDone, 2));
        }

        [Fact]
        public void AnAreaStoppedForABossSaveWithoutLootScrollsOnWhenActivatedAgain()
        {
            Assert.True(RunUntil(() => game.Area.Active && !game.Area.ScrollingBackground.Paused));
            // The boss kill stops the area for its save; a save that brings no loot activates it again.
            game.Area.Deactivate();
            game.Area.Activate();
            Assert.True(game.Area.Active);
            Assert.False(game.Area.ScrollingBackground.Paused);
        }

        [Fact]
        public void KillingTheBossHoldsTheAreaTillTheSaveForItsChestIsAnswered()
        {
            // The game server's stand-in on a free local port is the client's host; it is up once its port takes connections.
            string state = Path.Combine(Path.GetTempPath(), "screen-test-" + Guid.NewGuid().ToString("N") + ".json");
            var calls = new ConcurrentQueue<string>();
            var server = StartTests.StartServer(calls, state);
            string webRoot = EngineSettings.WebRoot;
            try
            {
                CrusadersGame.GameSettings.Instance.Load();
                for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 10; Thread.Sleep(50))
                    try { new TcpClient("127.0.0.1", new Uri(EngineSettings.WebRoot).Port).Dispose(); break; } catch (SocketException) { }
                // The server's player plays the adventure whose boss area pays loot.
                new System.Net.Http.HttpClient().Send(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, EngineSettings.WebRoot + "post.php?call=setcurrentobjective&adventure_id=1"));
                Dispose();
                Boot(5);
                // Saves go out only once the game has started, and show their indicator on its screen.
                UserData.Instance.PreventSave = false;
                typeof(CrusadersGame.Game).GetField("gameStarted", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(game.Game, true);
                typeof(CrusadersGame.Game).GetField("gameScreen", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(game.Game, screen);
                Assert.True(game.Area.AreaLevel.IsBossArea);
                Assert.True(RunUntil(() => game.Area.AreaLevel.IsComplete));
                // The area stops and saves, telling the server to expect boss loot; it does not move on before the chest is given.
                Assert.False(game.Area.Active);
                Assert.True(game.Area.WaitingForBossChest);
                game.Area.GotoNextArea(true);
                Assert.False(RunUntil(() => game.Transistioning, 2));
                Assert.Equal(5, Campaign.CurrentAreaLevel);
                // Once the save is answered with the boss area's loot (the loop pumps the HTTP callbacks), its sack drops with the area's chest,
                // the chest reaches the player's count, the sack opens and the area moves on.
                Assert.True(RunUntil(() =>
                {
                    Thread.Sleep(5);
                    BestHTTP.HTTPManager.OnUpdate();
                    return !game.Area.WaitingForBossChest;
                }, 30));
                Assert.Contains(calls, line => line.Contains(" saveuserdetails ") && line.EndsWith(" area=5 -> ok"));
                var sack = game.GooberManager.GetActiveGooberOfType(CrusadersGame.GameScreen.Goobers.GooberPayload.PayloadType.Goobers);
                Assert.Equal(new[] { CrusadersGame.GameScreen.Goobers.GooberPayload.PayloadType.Chest }, sack.GooberDataObj.Payload.Goobers.Select(g => g.Payload.Type));
                Assert.Equal(1, UserData.Instance.ChestHandler.GetChestCount(1, UserChestHandler.PackMode.AllChests));
                Assert.True(RunUntil(() => Campaign.CurrentAreaLevel == 6, 30));
            }
            finally
            {
                EngineSettings.WebRoot = webRoot;
                UserData.Instance.PreventSave = true;
                server.Kill();
                server.WaitForExit();
                File.Delete(state);
            }
        }
    }
}
