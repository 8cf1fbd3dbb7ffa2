using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.Referrals;
using CrusadersGame.Dialogs.Shop;
using CrusadersGame.GameScreen.UIComponents;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using Xunit;

namespace Game.Tests
{
    public class DialogsTests
    {
        // As the game manager does at start: settings, whose host is the local server stand-in.
        public DialogsTests()
        {
            CrusadersGame.GameSettings.Instance.Load();
        }

        static T Child<T>(Drawable parent) where T : Drawable
        {
            return Enumerable.Range(0, parent.NumChildren).Select(parent.getChildAt).OfType<T>().First();
        }

        [Fact]
        public void RedeemCodeShorterThanACodeKeepsSubmitDisabled()
        {
            var camera = new GameObject();
            camera.AddComponent<Camera>();
            EngineSettings.Default2DCamera = camera.AddComponent<OrthoCamera>();
            var display = new RedeemCodeDisplay();
            var submit = Child<DrawableButton>(display);

            display.redeemCode = "ABCD-EFGH-IJK";
            display.OnGUI();
            Assert.False(submit.Enabled);

            display.redeemCode = "ABCD-EFGH-IJKL-MNOP";
            display.OnGUI();
            Assert.True(submit.Enabled);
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
            var dialog = new RecruitAFriendDialog(new Drawable());
            dialog.Show(reward, promo);
            var panel = Child<RecruitPanel>(dialog);
            var email = Child<TextField>(panel);
            var send = Child<DrawableButton>(panel);

            email.SetText("friend.example.org");
            dialog.Update(0.1f);
            Assert.False(send.Enabled);

            email.SetText("friend@example.org");
            dialog.Update(0.1f);
            Assert.True(send.Enabled);
        }
    }
}
