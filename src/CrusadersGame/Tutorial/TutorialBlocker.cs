/*
 * Blocks mouse input over parts of the screen during the tutorial, while letting clicks through
 * inside chosen rectangles called cutouts. The constructor builds one blocker clip per mode.
 * Activate adds the blockers for the requested modes, places this drawable at index 0 of the
 * tutorial dialog layer and subscribes to resize, screen-transition, clip-change and mouse
 * pre-update events; Deactivate reverses each step and clears cutouts. Each cutout is taken from a
 * game clip and recomputed whenever the screen resizes, a transition completes or its named clip
 * changes. Each cutout also registers a chat avoid region with the chat box, and mouse handling is
 * switched off while the pointer is inside any cutout or while paused.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using CrusadersGame.GameScreen.UIComponents.ChatBox;
using CrusadersGame.Tutorial.Blockers;

namespace CrusadersGame.Tutorial
{
    public class TutorialBlocker : Drawable
    {
        private bool active;
        private CrusadersGameController controller;
        private UIController uiController;

        private bool paused;
        public bool Active => active;
        public CrusadersGameController Controller => controller;
        public UIController UIController => uiController;

        /// <summary>
        /// Setting this re-evaluates mouse handling at once rather than waiting for the next mouse
        /// update.
        /// </summary>
        public bool Paused
        {
            get
            {
                return paused;
            }
            set
            {
                paused = value;
                UpdateMouseEnabled();
            }
        }

        /// <summary>
        /// Result of the last UpdateMouse hit test; combined with paused to decide whether this
        /// blocker takes mouse input.
        /// </summary>
        private bool inCutout = false;

        /// <summary>
        /// Holds one blocker per mode, filled in the constructor; Activate can only show modes that
        /// have an entry here.
        /// </summary>
        private Dictionary<TutorialStateDef.BlockerMode, BlockerClip> blockers = new Dictionary<TutorialStateDef.BlockerMode, BlockerClip>();
        private List<Cutout> cutouts = new List<Cutout>();
        private Cutout settingsCutout;

        

        public TutorialBlocker(CrusadersGameController controller)
        {
            this.controller = controller;
            this.uiController = controller.GameScreen.UIController;

            blockers.Add(TutorialStateDef.BlockerMode.Top, new TopBarBlocker(this));
            blockers.Add(TutorialStateDef.BlockerMode.Bottom, new BottomBarBlocker(this));
            blockers.Add(TutorialStateDef.BlockerMode.All, new AllBlocker(this));
            blockers.Add(TutorialStateDef.BlockerMode.Formation, new FormationBlocker(this));
            blockers.Add(TutorialStateDef.BlockerMode.Right, new RightSideBlocker(this));
        }


        /// <summary>
        /// Does nothing if already active, so a second call with other modes leaves the shown
        /// blockers unchanged until Deactivate is called. Modes with no entry in blockers are
        /// skipped silently.
        /// </summary>
        public void Activate(List<TutorialStateDef.BlockerMode> modes)
        {
            if (!active)
            {
                active = true;
                controller.OnResize += Resize;
                controller.GameScreen.OnTransitionComplete += ReapplyCutouts;
                controller.TutorialEvents.OnTutorialClipChanged += ClipChanged;
                DialogManager.Instance.GetTutorialLayer().addChildAt(this, 0);
                MouseUpdater.Instance.MousePreUpdate += UpdateMouse;

                foreach (var mode in modes)
                {
                    if (blockers.ContainsKey(mode))
                    {
                        addChild(blockers[mode]);
                        blockers[mode].Added();
                    }
                }
            }
        }

        /// <summary>
        /// Only blockers that currently have a parent are detached and told Removed, mirroring the
        /// Added call made in Activate.
        /// </summary>
        public void Deactivate()
        {
            if (active)
            {
                active = false;
                controller.OnResize -= Resize;
                controller.GameScreen.OnTransitionComplete -= ReapplyCutouts;
                if (controller.TutorialController != null) {
                    controller.TutorialEvents.OnTutorialClipChanged -= ClipChanged;
                }
                DialogManager.Instance.GetTutorialLayer().removeChild(this);
                MouseUpdater.Instance.MousePreUpdate -= UpdateMouse;
                ClearCutouts();

                foreach (var blocker in blockers.Values)
                {
                    if (blocker.Parent != null)
                    {
                        blocker.Parent.removeChild(blocker);
                        blocker.Removed();
                    }
                }
            }
        }

        /// <summary>
        /// Removes every cutout's marker and chat region, then re-runs the hit test so the mouse is
        /// blocked again immediately.
        /// </summary>
        public void ClearCutouts()
        {
            foreach (var cutout in cutouts)
            {
                if (cutout.CutoutMarker != null && cutout.CutoutMarker.Parent != null)
                {
                    cutout.CutoutMarker.Parent.removeChild(cutout.CutoutMarker);
                }
                if (cutout.ChatAvoidRegion != null && uiController.ChatBox != null)
                {
                    uiController.ChatBox.RemoveChatAvoidRegion(cutout.ChatAvoidRegion);
                }
            }
            cutouts.Clear();
            settingsCutout = null;

            UpdateMouse(MouseUpdater.MousePos);
        }

        /// <summary>
        /// With no rect, the cutout covers the clip's whole screen bounds; otherwise rect is in the
        /// clip's local space and converted to global. The returned cutout is the handle to pass to
        /// RemoveCutout.
        /// </summary>
        public Cutout AddCutoutFromClip(string clipName, Drawable clip, Rect? rect)
        {
            Rect cutoutRect = rect.HasValue ? clip.LocalRectToGlobal(rect.Value) : clip.ScreenBounds;

            Debug.Log("BLOCKER " + clipName + ": " + clip.ScreenBounds);



            Drawable cutoutMarker = null;
            Cutout cutout = new Cutout()
            {
                ClipName = clipName,
                SourceClip = clip,
                SourceRect = rect,
                CutoutMarker = cutoutMarker,
                CutoutRect = cutoutRect,
                ChatAvoidRegion = new ChatBox.ChatAvoidRegion()
                {
                    Rectangle = cutoutRect
                }
            };
            cutouts.Add(cutout);

            if (uiController.ChatBox != null)
            {
                uiController.ChatBox.AddChatAvoidRegion(cutout.ChatAvoidRegion);
            }

            UpdateMouse(MouseUpdater.MousePos);

            return cutout;
        }

        /// <summary>
        /// Draws a red box at 40% alpha over the cutout; sizes are truncated, so a width of 120.7
        /// becomes 120. The marker ignores the mouse so it cannot block the cutout it shows.
        /// </summary>
        private void GenerateCutoutMarker(Drawable cutoutMarker, Rect cutoutRect)
        {
            if (cutoutMarker != null)
            {
                cutoutMarker.GetSprite().SetAsBox((int)cutoutRect.width, (int)cutoutRect.height, Color.red, Color.red);
                cutoutMarker.X = cutoutRect.x;
                cutoutMarker.Y = cutoutRect.y;
                cutoutMarker.Alpha = 0.4f;
                cutoutMarker.MouseEnabled = false;
            }
        }

        /// <summary>
        /// Undoes one AddCutoutFromClip and refreshes the hit test, since the pointer may have been
        /// inside the removed rectangle.
        /// </summary>
        public void RemoveCutout(Cutout cutout)
        {
            if (cutout.CutoutMarker != null && cutout.CutoutMarker.Parent != null)
            {
                cutout.CutoutMarker.Parent.removeChild(cutout.CutoutMarker);
            }
            if (cutout.ChatAvoidRegion != null && uiController.ChatBox != null)
            {
                uiController.ChatBox.RemoveChatAvoidRegion(cutout.ChatAvoidRegion);
            }
            cutouts.Remove(cutout);
            UpdateMouse(MouseUpdater.MousePos);
        }

        private void ReapplyCutouts()
        {
            foreach (var cutout in cutouts)
            {
                ReapplyCutout(cutout);
            }
        }

        /// <summary>
        /// Recomputes the rectangle from the source clip, which may have moved, then asks the chat
        /// box to check its avoid regions again.
        /// </summary>
        private void ReapplyCutout(Cutout cutout)
        {

            cutout.CutoutRect = cutout.SourceRect.HasValue ? cutout.SourceClip.LocalRectToGlobal(cutout.SourceRect.Value) : cutout.SourceClip.ScreenBounds;
            cutout.ChatAvoidRegion.Rectangle = cutout.CutoutRect;

            GenerateCutoutMarker(cutout.CutoutMarker, cutout.CutoutRect);
            if (uiController.ChatBox != null)
            {
                uiController.ChatBox.CheckAvoidRegions();
            }
        }


        /// <summary>
        /// Whatever the new value, any existing settings cutout is removed first.
        /// </summary>
        private void SettingsShownChanged(bool shown)
        {
            if (settingsCutout != null)
            {
                RemoveCutout(settingsCutout);
                settingsCutout = null;
            }

            if (shown)
            {
            }
        }

        /// <summary>
        /// Blockers are resized before cutouts are recomputed from their clips.
        /// </summary>
        public void Resize(int screenWidth, int screenHeight)
        {
            foreach (var blocker in blockers.Values)
            {
                blocker.Resize(screenWidth, screenHeight);
            }
            ReapplyCutouts();
        }

        /// <summary>
        /// Unity's Rect.Contains includes the min edge and excludes the max edge. For a cutout at
        /// x=100, width 200, a pointer at x=100 is inside but one at x=300 is not. The first match
        /// stops the search.
        /// </summary>
        public void UpdateMouse(Vector2 mousePos)
        {
            // Do bounds checking
            inCutout = false;
            foreach (var cutout in cutouts)
            {
                if (cutout.CutoutRect.Contains(mousePos))
                {
                    inCutout = true;
                    break;
                }
            }

            UpdateMouseEnabled();
        }

        private void UpdateMouseEnabled()
        {
            // Both flags are set together so that neither this drawable nor its blocker children
            // catch clicks meant for the cutout.
            MouseEnabled = !inCutout && !Paused;
            MouseChildren = !inCutout && !Paused;
        }

        /// <summary>
        /// Only cutouts registered under the changed clip's name are recomputed.
        /// </summary>
        private void ClipChanged(string clipName)
        {
            // Reapply the cutouts for any matching cutout
            foreach (var cutout in cutouts)
            {
                if (cutout.ClipName == clipName)
                {
                    ReapplyCutout(cutout);
                }
            }
        }



        /// <summary>
        /// SourceClip and SourceRect are kept so CutoutRect can be recomputed later; ClipName links
        /// the cutout to clip-change events.
        /// </summary>
        public class Cutout
        {
            public string ClipName;
            public Drawable SourceClip;
            public Rect? SourceRect;
            public Rect CutoutRect;
            public Drawable CutoutMarker;
            public ChatBox.ChatAvoidRegion ChatAvoidRegion;
        }
    }
}
