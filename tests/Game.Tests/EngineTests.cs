/*
 * Exercises the engine layer without the game: the drawable tree and its mouse events, the shared
 * frame loop with the tweens, timers and bake handlers it drives, curve following, skeletal
 * pieces, bitmaps, bitmap fonts, dictionary readers, texture scaling, sprite boxes, gamepad icons
 * and selection, and the dialog manager with the box shown for an unreachable server. Time
 * advances only when a test calls EnterFrameManager.Instance.EnterFrame with a scaled and a real
 * delta, so every duration and frame count asserted here follows from those arguments. Because the
 * frame loop, dialog manager and gamepad manager are shared instances, most tests remove their
 * callbacks, let their tweens and timers finish, hide their dialogs or empty the gamepad's element
 * list before returning, so later tests start from a quiet loop.
 */
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using Xunit;

namespace Game.Tests
{
    // The engine keeps singletons (EnterFrameManager, DialogManager), so these run in one class, one at a time.
    public class EngineTests
    {
        [Fact]
        public void DrawableTreeKeepsChildrenInOrderAndPlacesThemUnderTheirParent()
        {
            var parent = new Drawable();
            var a = new Drawable();
            var b = new Drawable();
            parent.addChild(a);
            parent.addChild(b);
            Assert.Equal(2, parent.NumChildren);
            Assert.Same(parent, b.Parent);
            Assert.Equal(new[] { 0, 1 }, new[] { parent.getChildIndex(a), parent.getChildIndex(b) });

            // Moving b to index 0 shifts a up to index 1 rather than swapping places with whatever
            // was there.
            parent.setChildIndex(b, 0);
            Assert.Same(b, parent.getChildAt(0));
            Assert.Same(a, parent.getChildAt(1));

            parent.X = 100;
            parent.Y = 40;
            a.X = 25;
            a.Y = 5;
            // Screen position adds the parent's offset to the child's own: 100 + 25 = 125 and 40 +
            // 5 = 45.
            Assert.Equal(125, a.ScreenX);
            Assert.Equal(45, a.ScreenY);

            // Removal must clear the child's parent link as well as drop it from the list, which
            // HasParent checks.
            parent.removeChild(a);
            Assert.False(parent.contains(a));
            Assert.False(a.HasParent);
            Assert.Equal(1, parent.NumChildren);
        }

        [Fact]
        public void EnterFrameManagerRunsCallbacksFromTheNextFrameUntilRemoved()
        {
            var efm = EnterFrameManager.Instance;
            object scaled = new object(), real = new object(), late = new object();
            var seen = new List<string>();
            // Added without the flag, this callback receives the first, scaled delta of each
            // EnterFrame.
            efm.Add(scaled, t => seen.Add("scaled " + t));
            // Added with true, this one receives the second, real delta; on its first call it
            // registers a third callback from inside the frame.
            efm.Add(real, t =>
            {
                seen.Add("real " + t);
                efm.Add(late, u => seen.Add("late " + u));
            }, true);

            efm.EnterFrame(0.5f, 1f);
            // Sorted because the order in which callbacks run is not part of what is checked: the
            // scaled one saw 0.5 and the real one 1.
            Assert.Equal(new[] { "real 1", "scaled 0.5" }, seen.OrderBy(s => s));

            seen.Clear();
            efm.Remove(real);
            efm.EnterFrame(0.25f, 2f);
            // The callback added during the previous frame runs from this frame on, with the
            // scaled delta 0.25, while the removed real one no longer runs.
            Assert.Contains("scaled 0.25", seen);
            Assert.Contains("late 0.25", seen);
            Assert.DoesNotContain(seen, s => s.StartsWith("real"));

            efm.Remove(scaled);
            efm.Remove(late);
            seen.Clear();
            efm.EnterFrame(1f, 1f);
            Assert.Empty(seen);
        }

        // Past either end of a path the second value is still the direction there, as it is inside.
        [Fact]
        public void FollowCurvePastTheEndsGivesTheDirectionThere()
        {
            var path = new List<VectorD> { new VectorD(0, 0), new VectorD(10, 0), new VectorD(20, 10), new VectorD(40, 10) };
            // Distances of -1000 and 1000 lie far beyond both ends of the four-point path; the
            // expected second values are (10, 5) before the start and (15, 5) past the end.
            var before = TanksUtils.FollowCurve(path, 0, -1000).Second;
            var after = TanksUtils.FollowCurve(path, 0, 1000).Second;
            Assert.Equal(new[] { 10.0, 5.0, 15.0, 5.0 }, new[] { before.x, before.y, after.x, after.y });
        }

        // An avatar piece whose owner has no graphic has no bitmap info: the size search skips it.
        [Fact]
        public void PieceFinderSkipsAPieceWithoutBitmapInfo()
        {
            // One avatar piece, "hat", with a single frame; nothing attaches a graphic to it, so
            // it has no bitmap info.
            var walk = new SkeletalAnimationSequenceData("walk", 1);
            walk.AddPiece(new SkeletalAnimationPieceDataAvatar("hat"), new List<SkeletalAnimationFrameData> { new SkeletalAnimationFrameData(0, 0, 1, 1, 0, 0) });
            var clip = new SkeletalAnimationClipData(SkeletalAnimationClipData.ClipType.Avatar);
            clip.AddSequence("walk", walk);
            var skel = new SkeletalAnimationController(new Drawable());
            skel.Init(clip);
            skel.InitSequence("walk");
            // With the piece skipped there is nothing left of size 32 by 32 at frame 0, so the
            // search returns null.
            Assert.Null(new FindBySize(32, 32).FindPiece(skel, 0));
        }

        // A second bitmap of a name, as a reloaded scene makes, draws on the first one's texture.
        [Fact]
        public void SecondDrawableBitmapOfANameCanDraw()
        {
            // The first bitmap is dropped at once but has already claimed the name "reloaded".
            new DrawableBitmap("reloaded", 8, 8);
            var again = new DrawableBitmap("reloaded", 8, 8);
            again.DrawFilledRectangle(new UnityEngine.Rect(0, 0, 4, 4), UnityEngine.Color.red);
            again.Apply();
            Assert.NotNull(again.Drawable);
        }

        // A destroyed drawable's bake handler no longer runs on frames or on the bake setting.
        [Fact]
        public void DestroyedDrawableLeavesItsBakeHandlerUnhooked()
        {
            // The bake setting is shared, so its value is saved here and restored at the end.
            bool allowed = BakeHandler.BakingAllowed;
            BakeHandler.BakingAllowed = true;
            var drawable = new Drawable();
            drawable.AddUIBakeHandler();
            drawable.AllowUIBake(true);
            // One frame runs with the handler hooked up before the drawable is destroyed.
            EnterFrameManager.Instance.EnterFrame(0.1f, 0.1f);
            drawable.Destroy();
            // There is no assertion: the test passes if these thirty-one frames and the setting
            // changes below raise nothing from the destroyed drawable's handler.
            for (int i = 0; i < 31; i++)
                EnterFrameManager.Instance.EnterFrame(0.1f, 0.1f);
            // Switching the setting off and back notifies whatever still listens to it.
            BakeHandler.BakingAllowed = false;
            BakeHandler.BakingAllowed = allowed;
        }

        // An object added again while registered, then removed, is called no more.
        [Fact]
        public void EnterFrameManagerRemovesACallbackAddedAgainWhileRegistered()
        {
            var efm = EnterFrameManager.Instance;
            object owner = new object();
            int calls = 0;
            efm.Add(owner, t => calls++);
            // This frame calls the first callback once, which is the only call the test expects.
            efm.EnterFrame(0.1f, 0.1f);
            // Adding the same owner again while it is registered must not leave a second entry
            // that the single Remove below misses.
            efm.Add(owner, t => calls++);
            efm.Remove(owner);
            efm.EnterFrame(0.1f, 0.1f);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void SimpleTweenSkipsItsFirstFrameThenReachesTheEndOnTime()
        {
            var values = new List<float>();
            int finished = 0;
            // Goes linearly from 0 to 10 over one second, passing each value to the setter.
            var tween = new SimpleTween((float v) => values.Add(v), SimpleTween.EaseLinear, 0, 10, 1f);
            tween.OnFinish = () => finished++;

            // The first frame is skipped: half a second passes but no value is set.
            EnterFrameManager.Instance.EnterFrame(0.5f, 0.5f);
            Assert.Empty(values);
            EnterFrameManager.Instance.EnterFrame(0.5f, 0.5f);
            // After the second half-second the tween has counted 0.5 of its 1 second, so the
            // linear value is 5.
            Assert.Equal(5f, values[0], 3);
            Assert.True(tween.Active);
            // A further 0.75 s carries it to 1.25 s, past the end, so it sets exactly 10 and
            // stops.
            EnterFrameManager.Instance.EnterFrame(0.75f, 0.75f);
            Assert.Equal(10f, values[1], 3);
            Assert.False(tween.Active);
            // A finished tween sets nothing more, and OnFinish has run only once.
            EnterFrameManager.Instance.EnterFrame(0.5f, 0.5f);
            Assert.Equal(2, values.Count);
            Assert.Equal(1, finished);
        }

        // A timer stopped while paused (as an area stops its spawn timer) and started again runs.
        [Fact]
        public void SimpleTimerStoppedWhilePausedRunsWhenStartedAgain()
        {
            int fired = 0;
            var timer = new SimpleTimer(1f, () => fired++);
            // Stopping while paused must not leave the pause in place for the next Start.
            timer.Pause();
            timer.Stop();
            timer.Start(1f, () => fired++);

            // Three frames of 0.6 s add up to 1.8 s, enough for one 1-second run; the timer fires
            // once and goes inactive rather than repeating.
            for (int i = 0; i < 3; i++) EnterFrameManager.Instance.EnterFrame(0.6f, 0.6f);
            Assert.Equal(1, fired);
            Assert.False(timer.Active);
        }

        [Fact]
        public void DialogManagerOpensADialogAndReusesItOnceClosed()
        {
            var manager = DialogManager.Instance;
            // The manager needs a UI layer and an over layer to put dialogs in; fresh ones keep
            // this test's boxes apart from earlier tests.
            manager.SetUILayer(new Drawable());
            manager.SetOverLayer(new Drawable());
            int before = manager.ActiveDialogCount;

            // Showing the box raises the active count by one and puts it on top of the dialog
            // stack.
            MessageBox box = manager.ShowMessageBox("Hello", "OK", "Close");
            Assert.True(box.Active);
            Assert.Equal(before + 1, manager.ActiveDialogCount);
            Assert.Same(box, manager.GetTopDialog());

            // Hiding takes it out of the active count but the manager keeps the instance, so
            // asking for a MessageBox hands back the same object.
            box.Hide(true);
            Assert.False(box.Active);
            Assert.Equal(before, manager.ActiveDialogCount);
            Assert.Same(box, manager.GetDialog<MessageBox>());
        }

        [Fact]
        public void ChildrenRemovedAllAtOnceNoLongerRollTheirOldParent()
        {
            var parent = new Drawable();
            var child = new Drawable();
            int rolls = 0;
            // The roll-over handler is on the parent, yet mousing over the child fires it, so
            // child events reach the parent while the child is attached.
            parent.Events.AddMouseRollOver(d => rolls++);
            parent.addChild(child);
            child.Events.FireMouseOver();
            Assert.Equal(1, rolls);

            // Removing all children at once must cut that link just as removing one does; later
            // mouse events on the child leave the count at 1.
            parent.RemoveAllChildren();
            child.Events.FireMouseExit();
            child.Events.FireMouseOver();
            Assert.Equal(1, rolls);
        }

        // A font of 95 glyphs 10 px wide, frame i standing for the character 32 + i.
        static BitmapFont TenPixelFont()
        {
            var frames = new SpriteSequenceDef();
            // All 95 frames share one 16 by 16 cached texture; only their 10 by 10 size rectangles
            // matter for layout.
            int texture = GraphicFactory.Instance.AddTextureToCache(new UnityEngine.Texture2D(16, 16));
            for (int i = 0; i < 95; i++)
                frames.AddFrame(UnityEngine.Vector2.zero, new UnityEngine.Rect(), new UnityEngine.Rect(0, 0, 10, 10), texture);
            var def = new GraphicDef { Name = "TenPixelFont" };
            def.Loaded(new List<SpriteSequenceDef> { frames });
            return new BitmapFont(def);
        }

        [Fact]
        public void TextWithACharacterOutsideTheBasicPlaneIsLaidOut()
        {
            var font = TenPixelFont();
            // The string holds four UTF-16 units: 'a', the two surrogates of U+1F600, and 'b'.
            font.ComputeSprites("a\U0001F600b", 800, 100);
            // The surrogate pair becomes one sprite with the full code point, so three sprites
            // come out.
            Assert.Equal(new[] { 'a', 0x1F600, 'b' }, font.Sprites.Select(s => s.codepoint));
            // Each glyph advances 10 pixels, the emoji outside the font's 95 frames included,
            // giving 0, 10 and 20.
            Assert.Equal(new[] { 0f, 10f, 20f }, font.Sprites.Select(s => s.x));
            // String indices point into the UTF-16 string, so 'b' is at 3, after the two units of
            // the pair.
            Assert.Equal(new[] { 0, 1, 3 }, font.Sprites.Select(s => s.stringIndex));
        }

        [Fact]
        public void SafeReadReadsGoodValuesAndFallsBackOnBadOnes()
        {
            var data = new Dictionary<string, object>
            {
                { "n", 42L }, { "d", 2.5 }, { "flag", true }, { "name", "crusader" },
                { "ids", new List<object> { 1L, 2L, 3L } }, { "word", "x" }, { "inner", new Dictionary<string, object> { { "k", 1L } } },
            };
            Assert.Equal(42, data.Int("n"));
            Assert.Equal(2.5, data.Double("d"));
            // A whole-number long read as a double converts, so 42 becomes 42.0.
            Assert.Equal(42.0, data.Double("n"));
            Assert.True(data.Bool("flag"));
            Assert.Equal("crusader", data.GetString("name"));
            Assert.Equal(new List<int> { 1, 2, 3 }, data.ListInt("ids"));
            Assert.Equal(1, data.DictStrObj("inner").Int("k"));

            // Each reader gives its type's empty value instead of throwing when the key is missing
            // or holds the wrong kind of value.
            Assert.Equal(0, data.Int("missing"));
            Assert.Equal(0, data.Int("word"));
            Assert.Equal(0.0, data.Double("missing"));
            // Bool does not treat a nonzero number as true: a long under "n" reads as false.
            Assert.False(data.Bool("n"));
            Assert.Equal(string.Empty, data.GetString("missing"));
            Assert.Empty(data.ListInt("word"));
            Assert.Empty(data.DictStrObj("missing"));
        }

        [Fact]
        public void TextureScalePointResizesTakingTheNearestSourcePixel()
        {
            var red = UnityEngine.Color.red;
            var blue = UnityEngine.Color.blue;
            var tex = new UnityEngine.Texture2D(2, 1);
            tex.SetPixels(new[] { red, blue });
            // Resizes the texture in place from 2 by 1 to 4 by 2; each source pixel covers a 2 by
            // 2 block of the new image.
            TextureScale.Point(tex, 4, 2);
            Assert.Equal((4, 2), (tex.width, tex.height));
            // Rows are read bottom to top and both come out the same: red, red, blue, blue.
            Assert.Equal(new[] { red, red, blue, blue, red, red, blue, blue }, tex.GetPixels());
        }

        [Fact]
        public void MultiTransformTweenerPassesAHoldStepAndStartsAPropertyTheLastKeyframeLeftOut()
        {
            var drawable = new Drawable();
            bool done = false;
            var tweener = new MultiTransformTweener();
            // Keyframes at 0, 0.1 and 0.2 s; the second keeps x at 5, a step with nothing to
            // change, and only the last sets y.
            tweener.Init(drawable, new List<MultiTransformTweener.Transform> {
                new MultiTransformTweener.Transform(0f, x: 5), new MultiTransformTweener.Transform(0.1f, x: 5),
                new MultiTransformTweener.Transform(0.2f, x: 5, y: 6) });
            tweener.FinalCallback = () => done = true;
            // Up to ten frames of 0.05 s, half a second, stopping once the final callback has run.
            for (int i = 0; i < 10 && !done; i++)
                EnterFrameManager.Instance.EnterFrame(0.05f, 0.05f);
            Assert.True(done);
            // X holds the 5 every keyframe gives it and Y reaches 6 from the last one alone.
            Assert.Equal((5f, 6f), (drawable.X, drawable.Y));
        }

        [Fact]
        public void PlayWithCallbackOnADrawableWithoutGraphicReportsUnplayed()
        {
            bool? played = null;
            // With no graphic to play, the callback runs before Play returns, with false.
            PlayWithCallback.Play(new Drawable(), 0, p => played = p);
            Assert.False(played);
        }

        [Fact]
        public void SimpleSpriteBoxCanBeRebuiltWithMorePieces()
        {
            var sprite = new Drawable().GetSprite();
            sprite.SetAsBox(100, 100);
            // The box is rebuilt on the same sprite with an extra piece rectangle, which changes
            // how many vertices it has.
            sprite.SetAsBox(100, 100, (UnityEngine.Texture2D)null, false, new UnityEngine.Rect(), UnityEngine.Color.white, UnityEngine.Color.white,
                true, new[] { new UnityEngine.Rect(40, 40, 20, 20) });
            // The per-vertex colour array must be rebuilt to the new vertex count, not kept from
            // the first box.
            Assert.Equal(sprite.GetVertices().Length, sprite.GetCustomColors().Length);
        }

        [Fact]
        public void GraphicDefAssetUrlJoinsTheFolderAndNameWithOneSlash()
        {
            var def = new GraphicDef();
            def.ReadData(new Dictionary<string, object> { { "graphic", "ui/star" } });
            // The expected URL is the asset root followed directly by the graphic path read from
            // "graphic".
            Assert.Equal(EngineSettings.AssetRoot + "ui/star", def.AssetURL);
        }

        [Fact]
        public void GamepadStickDirectionsKeepLeftAndRight()
        {
            // A small vertical part of 0.2 must not turn a mostly horizontal push into up or down.
            Assert.Equal(AxisDirection.Right, GamepadUtils.GetDirectionFromVector(new UnityEngine.Vector2(1, 0.2f)));
            Assert.Equal(AxisDirection.Left, GamepadUtils.GetDirectionFromVector(new UnityEngine.Vector2(-1, 0.2f)));
            Assert.Equal(AxisDirection.Right, GamepadUtils.GetHardDirectionFromVector(new UnityEngine.Vector2(1, 0)));
            Assert.Equal(AxisDirection.Left, GamepadUtils.GetHardDirectionFromVector(new UnityEngine.Vector2(-1, 0)));
        }

        [Fact]
        public void GamepadAxisIconsComeFromAnAxesSheet()
        {
            Assert.Equal("UI_Gamepad_Axes_PS4", GamepadUtils.GamepadContextIcons.GetGamepadAxisIconsGraphic(GamepadDevice.PS4));
            // A device of None gets the Xbox axes sheet.
            Assert.Equal("UI_Gamepad_Axes_Xbox", GamepadUtils.GamepadContextIcons.GetGamepadAxisIconsGraphic(GamepadDevice.None));
        }

        [Fact]
        public void GamepadAxisButtonWithoutDirectionsShowsTheNoneFrame()
        {
            // A null array and an empty one are both treated as no directions.
            foreach (var directions in new[] { null, new AxisDirection[0] })
                Assert.Equal(new[] { 0 }, new ConsoleButtonData(new[] { GamepadAxis.RightStick }, directions).EmbededGraphicStates);
        }

        // A plain drawable the gamepad can select; it draws its own selection.
        class PadSpot : Drawable, IGamepadElement
        {
            /// <summary>
            /// Returning false for buttons and axes leaves every press and stick move to the
            /// gamepad manager.
            /// </summary>
            public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode) => false;
            public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, UnityEngine.Vector2 vector) => false;
            /// <summary>
            /// True tells the manager the element handles its own highlight.
            /// </summary>
            public bool OnGamepadSelectionChanged(bool wasSelected) => true;
        }

        [Fact]
        public void GamepadStickMovesTheSelectionToTheElementOnThatSide()
        {
            var pad = GamepadManager.Instance;
            var left = new PadSpot();
            // Placed 200 pixels to the right of the other spot, so a rightward push has one
            // candidate.
            var right = new PadSpot { X = 200 };
            pad.AllElements = new List<IGamepadElement> { left, right };
            pad.SelectElement(left);
            // A stick pushed fully right moves the selection from the left spot to the right one.
            pad.Moved(new UnityEngine.Vector2(1, 0));
            Assert.Same(right, pad.SelectedElement);
            // The manager is shared, so the selection and element list are cleared for later
            // tests.
            pad.DeselectElement();
            pad.AllElements = new List<IGamepadElement>();
        }

        /// <summary>
        /// An empty subclass, just so the base class's ParseAndCallBack can be called on an
        /// instance.
        /// </summary>
        class Requests : ServerRequestsBase { }

        // A reply as the web request makes it when the server cannot be reached.
        class Unreached : UnityGameEngine.Network.JSONRequestBase
        {
            /// <summary>
            /// The result is set at construction, so nothing is sent and the request reports itself
            /// complete at once.
            /// </summary>
            public Unreached() { JSONResult = new Dictionary<string, object> { { "failure_reason", "WWW Error: refused" }, { "internet_error", true } }; }
            public override string GetRawResult() => string.Empty;
            protected override void MakeBuiltRequestInternal() { }
            protected override bool CheckCompleteInternal(float timeElapsed) => true;
        }

        [Fact]
        public void ConnectionErrorBoxShowsAgainOnceTheFirstIsClosed()
        {
            var manager = DialogManager.Instance;
            manager.SetUILayer(new Drawable());
            manager.SetOverLayer(new Drawable());
            int before = manager.ActiveDialogCount;
            var requests = new Requests();
            // The failure reason and internet_error flag in the reply make the base class show a
            // connection-error message box.
            requests.ParseAndCallBack(new Unreached(), null);
            ((MessageBox)manager.GetTopDialog()).ClickedCancel();
            // Waits at most 30 frames of 0.1 s for the closed box to leave the active count.
            for (int i = 0; i < 30 && manager.ActiveDialogCount > before; i++)
                EnterFrameManager.Instance.EnterFrame(0.1f, 0.1f);
            Assert.Equal(before, manager.ActiveDialogCount);

            // A second failure after the first box is closed must show a box again, raising the
            // count by one.
            requests.ParseAndCallBack(new Unreached(), null);
            Assert.Equal(before + 1, manager.ActiveDialogCount);
            manager.GetTopDialog().Hide(true);
        }
    }
}
