using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CrusadersGame;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using UnityGameEngine.Core;
using Xunit;

// The engine and the game keep their state in singletons (EnterFrameManager, UserData, ...), so no two test classes run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    public class CoreTests : IClassFixture<CoreTests.UserReset>
    {
        public class UserReset : IDisposable
        {
            public void Dispose()
            {
                UserData.Instance.ResetData();
            }
        }

        static Dictionary<string, object> Json(string text)
        {
            return (Dictionary<string, object>)MiniJSON.Json.Deserialize(text.Replace('\'', '"'));
        }

        const string Defines = @"{
            'text_defines': [{'id': 901, 'key': 'core_hello', 'contents': 'Hi there'}],
            'effect_defines': [{'id': 92345, 'effect_keys': [{'effect_string': 'global_dps_multiplier_mult,100'}]}],
            'campaign_defines': [{'id': 901, 'name': 'Road', 'requirements': [], 'game_changes': []}],
            'adventure_defines': [{'id': 901, 'name': 'Ogres', 'campaign_id': 901, 'area_set_id': 901, 'game_changes': [], 'requirements': [], 'costs': [],
                'objectives': [{'condition': 'reach_area', 'area': 10}]}],
            'area_set_defines': [{'id': 901}],
            'adventure_area_defines': [{'id': 901, 'area_set_id': 901, 'background_id': 901, 'quest_id': 901, 'monsters': []}],
            'quest_defines': [{'id': 901, 'goal_amount': 10}],
            'background_defines': [{'id': 901}],
            'hero_defines': [
                {'id': 901, 'name': 'Knight', 'seat_id': 1, 'base_cost': 10, 'base_damage': 4, 'base_health': 50,
                 'tags': ['male'], 'cost_curves': {'1': 1.07, '10': 1.1}, 'health_curves': {'1': 2}},
                {'id': 902, 'name': 'Archer', 'seat_id': 2, 'base_cost': 100}]
        }";

        // The user is read once for this class, after the program's reset, and reset again when the class is done.
        static readonly Lazy<UserData> User = new Lazy<UserData>(() =>
        {
            var user = UserData.Instance;
            user.ResetData();
            user.ReadUserData(Json(@"{
                'defines': " + Defines + @",
                'current_time': 5000,
                'details': {
                    'gold': '1.5e3', 'red_rubies': 25, 'current_area': 3, 'current_adventure_id': 901, 'highest_area': 7, 'show_tos': false,
                    'heroes': [{'hero_id': 901, 'level': 12, 'owned': 1}, {'hero_id': 9999, 'level': 5}],
                    'stats': {'monster_kills': 40, 'resets': 2, 'forced_tutorial_done': 1}
                }
            }"));

            return user;
        });

        [Fact]
        public void DataSetParsesDefinitionsAndLinksThemById()
        {
            var data = CrusadersGameDataSet.Instance;
            data.ReadData(Json(Defines));

            Assert.Equal("Hi there", data.GetTextDefineByKey("core_hello"));
            HeroDef knight = data.GetHeroDefByID(901);
            Assert.Equal("Knight", knight.Name);
            Assert.Same(data.GetHeroDefByID(902), knight.NextHero);
            Assert.Contains("male", knight.Tags);
            // Seat 1 is odd: top row, and every other one from it.
            Assert.Contains("top_row", knight.Tags);
            Assert.Contains("every_other_top_row", knight.Tags);
            Assert.NotNull(data.GetEffectDefByID(92345));
            // Effects made at run time are numbered from the next thousand above the loaded ones
            // (linking defs read earlier may already have taken a few).
            Assert.InRange(EffectDef.NextAvailableTmpID, 93000, 93999);
        }

        [Fact]
        public void HeroCostAndHealthCompoundThroughTheirCurvesAndDamageIsLinear()
        {
            CrusadersGameDataSet.Instance.ReadData(Json(Defines));
            HeroDef knight = CrusadersGameDataSet.Instance.GetHeroDefByID(901);

            Assert.Equal(10, knight.GetLevelUpCost(0));
            Assert.Equal(10, knight.GetLevelUpCost(1));
            Assert.Equal(10 * Math.Pow(1.07, 4), knight.GetLevelUpCost(5), 9);
            Assert.Equal(10 * Math.Pow(1.07, 9), knight.GetLevelUpCost(10), 9);
            Assert.Equal(10 * Math.Pow(1.07, 9) * Math.Pow(1.1, 5), knight.GetLevelUpCost(15), 9);
            Assert.Equal(50 * 8, knight.GetHealthAtLevel(4));
            Assert.Equal(40, knight.GetBaseDPSAtLevel(10));
            // A hero without curves costs its base cost at every level.
            Assert.Equal(100, CrusadersGameDataSet.Instance.GetHeroDefByID(902).GetLevelUpCost(30));
        }

        [Fact]
        public void UserDataReadsDetailsIntoItsHandlersAndPlayCountsIntoTheStats()
        {
            var user = User.Value;
            Assert.True(user.Loaded);
            Assert.Equal(1500, user.ActiveCampaignData.Gold);
            Assert.Equal(25, user.RedRubies);
            Assert.Equal(7, user.ActiveCampaignData.HighestAvailableAreaLevel);
            // The server time read moves on with the local clock.
            Assert.InRange(user.ServerReferenceTime, 5000u, 5060u);
            Assert.False(user.ShouldShowToS);
            // Every defined hero gets an object; saved entries of unknown heroes are skipped.
            Assert.Equal(CrusadersGameDataSet.Instance.HeroDefines.Count, user.HeroHandler.Heroes.Count);
            Assert.Null(user.HeroHandler.GetHeroByID(9999));
            Assert.Equal(12, user.HeroHandler.GetHeroByID(901).Level);
            Assert.True(user.HeroHandler.GetHeroByID(901).Owned);
            Assert.False(user.HeroHandler.GetHeroByID(902).Owned);
            // Server stat keys are read under the names the game asks for.
            Assert.Equal(40, user.StatHandler.MonsterKills);
            Assert.Equal(40, user.StatHandler.GetStatValue("MonsterKills"));
            Assert.Equal(2, user.StatHandler.Resets);
            Assert.True(user.StatHandler.ForcedTutorialDone);
            Assert.Null(user.StatHandler.TryGetStatValue("boss_kills"));

            // Play then counts gold gained, kills and areas into the stats.
            var controller = new CrusadersGameScreen(null, null).gameController;
            controller.Init(user);
            user.InitActive(controller);
            var campaign = controller.ActiveCampaignData;
            campaign.AddGold(100);
            campaign.AddGold(-30);
            campaign.EventDispatcher.FireMonsterKilled(null);
            campaign.EventDispatcher.FireAreaCompleted(new AreaLevel(campaign, CrusadersGameDataSet.Instance.AreaDefines.Find(a => a.ID == 901), 0, 9));
            user.ResetActive(controller);
            campaign.EventDispatcher.FireMonsterKilled(null);

            // Spending is no gain; the hoard high mark stays at the most ever held.
            Assert.Equal(100, user.StatHandler.GoldGained);
            Assert.Equal(1600, user.StatHandler.HighestGoldHoarded);
            Assert.Equal(41, user.StatHandler.MonsterKills);
            Assert.Equal(9, user.StatHandler.HighestAreaCompletedEver);
        }

        // An active buff loses the time played and no more: 5 s, then half a second more (below the
        // one-second tick), leave 5 of its 10 s.
        [Fact]
        public void ActiveBuffCountsDownOnlyTheTimePlayed()
        {
            var user = User.Value;
            CrusadersGameDataSet.Instance.ReadData(Json("{'buff_defines': [{'id': 901, 'name': 'Haste', 'effect': 'global_dps_multiplier_mult,50', 'duration': 10}]}"));
            user.GameRef = (CrusadersGame.Game)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(CrusadersGame.Game));
            user.GameRef.CurrentTimeScaleMultiplier = 1;
            var buff = user.BuffHandler.GetActiveBuff(901, true);
            try
            {
                // A first tick ends what earlier tests left of the handler's count.
                user.BuffHandler.Update(1.5f, false);
                buff.RemainingTime = 10;
                user.BuffHandler.Update(5f, false);
                user.BuffHandler.Update(0.5f, false);
                Assert.Equal(5f, buff.RemainingTime);
            }
            finally
            {
                buff.RemainingTime = 0;
                user.GameRef = null;
            }
        }

        // A marketing promotion without a referral, once ended, is dropped on the next frame.
        [Fact]
        public void EndedMarketingPromotionWithoutAReferralIsDropped()
        {
            var promos = new UserMarketingPromoHandler(User.Value);
            try
            {
                promos.ReadAction(Json("{'promo': {'promo_id': 3, 'seconds_left': -5}}"));
                EnterFrameManager.Instance.EnterFrame(0.1f, 0.1f);
                Assert.Empty(promos.CurrentMarketingPromotions);
            }
            finally
            {
                EnterFrameManager.Instance.Remove(promos);
            }
        }

        // Looking up the active event (token events first) leaves each event handler with its own
        // server entry at the next read.
        [Fact]
        public void EventHandlerKeepsItsOwnEntryAfterTheActiveEventIsLookedUp()
        {
            var events = new UserSpecialEvents(User.Value);
            var details = Json(@"{'event_details': [{'event_id': 7, 'active': 1, 'ends_in': 3600, 'details': {}},
                {'event_id': 8, 'active': 1, 'ends_in': 3600, 'details': {'event_token': {'name': 'Acorn'}}}]}");
            events.ReadData(details);
            var festival = events.GetActiveEvent();
            events.ReadData(details);
            events.Events.ForEach(e => e.updateTimer.Stop());
            Assert.Equal(8, festival.EventID);
        }

        [Fact]
        public void ServerReplyWithoutSuccessReachesTheErrorPathAndTheCallbackGetsNull()
        {
            var listener = new HttpListener();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            listener.BeginGetContext(result =>
            {
                var context = listener.EndGetContext(result);
                byte[] body = Encoding.UTF8.GetBytes("{\"success\":false,\"failure_reason\":\"Outdated client\"}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }, null);
            EngineSettings.WebRoot = "http://127.0.0.1:" + port + "/";

            bool called = false;
            Dictionary<string, object> reply = new Dictionary<string, object>();
            ServerRequests.Instance.ClearUnfinishedTransactions(details => { called = true; reply = details; });
            for (int frame = 0; frame < 500 && !called; frame++)
            {
                Thread.Sleep(10);
                BestHTTP.HTTPManager.OnUpdate();
                EnterFrameManager.Instance.EnterFrame(0.01f, 0.01f);
            }
            listener.Stop();

            Assert.True(called);
            Assert.Null(reply);
            Assert.Equal("Failure_Reason: Outdated client", ServerRequests.Instance.SystemFailMessage);
        }

        [Fact]
        public void EffectKeysCombineAdditivelyMultiplicativelyAndByPools()
        {
            var controller = new CrusadersGameScreen(null, null).gameController;
            controller.Init(User.Value);
            var campaign = controller.ActiveCampaignData;
            var query = new EffectKeyQueryParams(controller);
            Func<string, string, Effect> apply = (source, effectString) =>
            {
                var effect = new Effect(controller, new SimpleEffectSource(source), EffectDef.GetEffectDefFromString(effectString), campaign);
                effect.CheckRequirementsAndApply();
                return effect;
            };

            apply("a", "test_add_key,10");
            apply("b", "test_add_key,15");
            Assert.Equal(125, campaign.EffectKeys.GetEffectKeyValue("test_add_key", null, 100, EffectKeyCombineMode.Additive, query));

            // Percent bonuses compound: 100 * 1.1 * 1.5.
            apply("a", "test_mult_key,10");
            var fifty = apply("b", "test_mult_key,50");
            Assert.Equal(165, campaign.EffectKeys.GetEffectKeyValue("test_mult_key", null, 100, EffectKeyCombineMode.Multiplicative, query), 9);
            // Keys from one source share a pool and add up; pools multiply: (1 + 0.1 + 0.2) * (1 + 0.5).
            apply("a", "test_mult_key,20");
            Assert.Equal(195, campaign.EffectKeys.GetEffectKeyValue("test_mult_key", null, 100, EffectKeyCombineMode.MultiplicativeAddPools, query), 9);
            fifty.UnApply();
            Assert.Equal(130, campaign.EffectKeys.GetEffectKeyValue("test_mult_key", null, 100, EffectKeyCombineMode.MultiplicativeAddPools, query), 9);
        }

        // Applies a game change, fires its event for the knight the given times, and returns the amount of the one effect he then holds.
        static double KnightAmountAfter(CrusadersGame.GameChanges.IActiveGameChange change, int times, Action<ActiveCampaignEventDispatcher, Hero> fire)
        {
            var controller = new CrusadersGameScreen(null, null).gameController;
            controller.Init(User.Value);
            change.ApplyEffects(controller);
            Hero knight = User.Value.HeroHandler.GetHeroByID(901);
            for (int i = 0; i < times; i++)
                fire(controller.ActiveCampaignData.EventDispatcher, knight);
            double total = knight.EffectKeys.GetAllEffectKeys(EffectKeyCollection.ParentMode.DontIncludeParents).Single().ParentEffect.GetSampleEffectAmount();
            change.RemoveEffects();
            return total;
        }

        // Multiplicative growth compounds upwards on each death: three deaths at 10 give (1.1^3 - 1) * 100.
        [Fact]
        public void ChampionDeathStacksGrowMultiplicativelyWithEachDeath()
        {
            var stacks = new CrusadersGame.GameChanges.ChampionDeathStacksEffect(Json("{'effect': 'test_death_key,0', 'growth': 'mult', 'growth_amount': 10}"));
            Assert.Equal(33.1, KnightAmountAfter(stacks, 3, (events, knight) => events.FireHeroKilled(knight)), 9);
        }

        // A hero that keeps getting kills stops at the configured maximum: five kills, three stacks.
        [Fact]
        public void StackingEffectStopsAtItsMaximumStacks()
        {
            var stacking = new CrusadersGame.GameChanges.StackingActiveEffect(Json("{'effect': 'test_stack_key,0', 'amount': 10, 'max': 3, 'target': 'killer', 'name': 'Fury'}"));
            Assert.Equal(30, KnightAmountAfter(stacking, 5, (events, knight) => events.FireMonsterKilledPreDeactivate(null, new Monster.LastHitInfo(knight))));
        }

        // A save without an abilities entry (a new user) still gets the ability copies to look up.
        [Fact]
        public void AbilitiesReadWithoutSavedEntriesCanBeUnlocked()
        {
            CrusadersGameDataSet.Instance.ReadData(Json("{'ability_defines': [{'id': 901, 'name': 'Rally', 'effect': 'test_ability_key,10'}]}"));
            var abilities = new UserAbilityHandler(User.Value);
            abilities.ReadData(Json("{}"));
            AbilityDef rally = CrusadersGameDataSet.Instance.GetAbilityDefByID(901);
            Assert.False(abilities.AbilityAvailable(rally));
            abilities.UnlockAbility(901);
            Assert.True(abilities.AbilityAvailable(rally));
        }

        // Analytics report the idols held, spent, and earned as the two added: 5 held, 20 spent, 25 earned.
        [Fact]
        public void CommonAnalyticsPropsCountIdolsHeldSpentAndEarned()
        {
            var user = User.Value;
            CrusadersGameDataSet.Instance.ReadData(Json("{'reset_currency_defines': [{'id': 901, 'name': 'Idols'}]}"));
            user.ResetCurrencyHandler.ReadData(Json("{'reset_currencies': [{'currency_id': 901, 'current_amount': 5, 'total_spent': 20}]}"));
            var campaign = user.ActiveCampaignData.AdventureDef.CampaignDef;
            campaign.ResetCurrencyID = 901;
            var props = user.AnalyticsHandler.GetCommonProps();
            campaign.ResetCurrencyID = -1;
            Assert.Equal(5.0, props["soft_currency_3_balance"]);
            Assert.Equal(20.0, props["soft_currency_3_spent"]);
            Assert.Equal(25.0, props["soft_currency_3_earned"]);
        }

        // Two tracked collections under one parent: removing one keeps the shared key and its source.
        [Fact]
        public void TrackerKeepsASharedKeyWhenOneOfItsCollectionsIsRemoved()
        {
            var controller = new CrusadersGameScreen(null, null).gameController;
            controller.Init(User.Value);
            var campaign = controller.ActiveCampaignData;
            var effect = new Effect(controller, new SimpleEffectSource("shared"), EffectDef.GetEffectDefFromString("test_shared_key,10"), campaign);
            effect.CheckRequirementsAndApply();
            var tracker = new SourceGroupedEffectKeyTracker<Effect>(key => key.ParentEffect == effect ? effect : null);
            var first = new EffectKeyCollection(campaign, null, campaign.EffectKeys);
            tracker.AddEffectKeyCollection(first);
            tracker.AddEffectKeyCollection(new EffectKeyCollection(campaign, null, campaign.EffectKeys));
            bool removed = false;
            tracker.OnSourceRemoved += source => removed = true;
            tracker.RemoveEffectKeyCollection(first);
            bool kept = !removed && tracker.HasSource(effect);
            effect.UnApply();
            Assert.True(kept);
        }
    }
}
