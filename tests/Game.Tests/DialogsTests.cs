using System.Linq;
using CrusadersGame.Dialogs.Shop;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using Xunit;

namespace Game.Tests
{
    public class DialogsTests
    {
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
    }
}
