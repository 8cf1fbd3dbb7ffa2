using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json.Nodes;
using Xunit;

namespace Game.Tests
{
    public class EventsTests
    {
        // The player (its own process) against the server stand-in, given the server's extra
        // arguments, the client's host under path and a player already on the first adventure;
        // returns the server's lines and the state it kept.
        static (ConcurrentQueue<string> calls, JsonNode state) Play(string path, string[] serverArgs, params string[] playerArgs)
        {
            string state = Path.Combine(Path.GetTempPath(), "events-test-" + Guid.NewGuid().ToString("N") + ".json");
            StartTests.WriteAdventureState(state, details => details["is_new_game"] = 0);
            var calls = new ConcurrentQueue<string>();
            var kept = StartTests.Play(state, calls, new ConcurrentQueue<string>(), serverArgs, host => host.Replace("/\"}", "/" + path + "\"}"), 80000, playerArgs);
            return (calls, kept);
        }

        // A host under dev3 turns the admin tools on: Ctrl+A opens them on the game screen, and
        // their gold and areas buttons give the player 1e10 gold and 50 more areas.
        [Fact]
        public void AdminToolsUnderADev3HostAddGoldAndAreas()
        {
            var (_, state) = Play("dev3/", new string[0], "--frames", "400", "--key", "LeftControl+A@250", "--click", "645,614@300", "--click", "645,572@330");

            Assert.True(double.Parse(state["details"]["gold"].ToString(), System.Globalization.CultureInfo.InvariantCulture) >= 1e10);
            Assert.Equal(51, (int)state["details"]["highest_area"]);
        }

        // Actions kept pending in the server's state go with the next reply carrying actions, once:
        // the ratings action opens the rate-us dialog (which the server hears of), the marketing
        // promotion turns on referrals (the client asks for their status).
        [Fact]
        public void PendingActionsOpenRateUsAndReferrals()
        {
            var (calls, state) = Play("", new[] { "--action", "{\"action\":\"show_ratings_dialog\"}",
                "--action", "{\"action\":\"show_marketing_promotion_notification\",\"promo\":{\"promo_id\":1,\"seconds_left\":3600,\"details\":{\"referral_reward_id\":1}}}" },
                "--frames", "300");

            Assert.Contains(calls, line => line.Contains(" seenratingsdialog "));
            Assert.Contains(calls, line => line.Contains(" getreferralstatus "));
            Assert.Null(state["pending_actions"]);
        }

        // The new player's festival: the monsters killed while it runs give acorns, kept by the
        // server from the saves, and its notice opens its promotion dialog, whose Shop button opens
        // the shop (asked of the server).
        [Fact]
        public void FestivalNoticeOpensTheShopAndKillsGiveTokens()
        {
            var (calls, state) = Play("", new string[0], "--frames", "1400", "--click", "669,750@1250", "--click", "857,234@1290");

            Assert.Contains(calls, line => line.Contains(" getshop "));
            Assert.True((int)state["details"]["event_details"][0]["user_data"]["event_tokens"] > 0);
        }
    }
}
