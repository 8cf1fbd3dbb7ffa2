/*
 * Displays a chest that can be moved, opened and exploded, and fetches the chest's contents when
 * it is opened. The contents come from one of three sources chosen by the Init overloads: a ready
 * loot list, a chest pack or a chest type. MakeOpenChestCall delivers the list through
 * OnDataAcquired, either directly or after a request to UserData's loot handler. Opening plays the
 * chest graphic's animation and starts the explosion effects at a set frame, raising
 * OnExplosionStarted, OnExplosionMidWay and OnAnimationCompleted along the way. MoveTo flies the
 * chest along an arc and counts finished tweens in a CountWaiter before Moved runs the caller's
 * callback.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.User;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.OpenChest
{
    public class Chest : Drawable
    {
        public static int FixedGraphicWidth = 86;
        int fixedGraphicHeight = 60;
        public int NumItems
        {
            get { return loot != null ? loot.Count : type.LootCount; }
        }

        // graphics
        Drawable highlightBaseDrawable = new Drawable();
        Drawable highlight = new Drawable();
        Drawable chestGraphic;
        Drawable openChestDrawable = new Drawable("UI_OpenChest");
        AnimationController controller;
        AnimationChestRattle rattleAnimation = new AnimationChestRattle();
		ChestExplosionEffects explosion = new ChestExplosionEffects();

        // anim
        SimpleTween slideTween = new SimpleTween();
        SimpleTween xTween = new SimpleTween(),
        yTween = new SimpleTween(),
        yTween2 = new SimpleTween(),
        xScaleTween = new SimpleTween(),
        yScaleTween = new SimpleTween();
        /// <summary>
        /// Set while MoveTo's tweens run. Further MoveTo calls are ignored until Moved clears it.
        /// </summary>
        bool moving = false;

        // data
        Defs.ChestTypeDef type;
        /// <summary>
        /// Only one of loot, pack and type drives opening, and each Init clears the others. The
        /// exception is the pack overload, which also fills type from the pack.
        /// </summary>
        User.UserChestHandler.ChestPack pack = null;
        public Action<List<UserLootHandler.ChestLootDetails>> OnDataAcquired;
        public Action OnAnimationCompleted,
        OnExplosionStarted,
        OnExplosionMidWay;
        public Action<Chest> Clicked;
        List<UserLootHandler.ChestLootDetails> loot;

        // waiter
        CountWaiter moveWaiter = new CountWaiter();
        /// <summary>
        /// Holds back StartExplosion until the opening animation reaches its trigger frame. For
        /// short animations it releases at once.
        /// </summary>
        CountWaiter explodeWaiter = new CountWaiter();

        public Chest()
        {
            SetGameObjectName("DragChest");
            controller = new AnimationController();

            chestGraphic = new UniformScaledGraphic(FixedGraphicWidth, fixedGraphicHeight, 1.5f);
            addChild(chestGraphic);
        }

        public void Init(List<UserLootHandler.ChestLootDetails> loot, string graphicName = "")
        {
            type = null;
            pack = null;
            this.loot = loot;
            // An empty name keeps the current graphic. The loot overload has no type to fall back
            // on for a graphic.
            if (graphicName != string.Empty)
            {
                chestGraphic.LoadFromGraphicName(graphicName);
            }
        }

        public void Init(Defs.ChestTypeDef type, string graphicName = "")
        {
            this.type = type;
            pack = null;
            loot = null;
            if (graphicName != string.Empty)
            {
                chestGraphic.LoadFromGraphicName(graphicName);
            }
            else if (type != null)
            {
                chestGraphic.LoadFromGraphicID(type.GraphicID);
            }
        }

        public void Init(User.UserChestHandler.ChestPack pack, string graphicName = "")
        {
            this.pack = pack;
            // Copying the pack's type lets NumItems and the graphic fallback work for packs too.
            type = pack.ChestType;
            loot = null;
            if (graphicName != string.Empty)
            {
                chestGraphic.LoadFromGraphicName(graphicName);
            }
            else if (type != null)
            {
                chestGraphic.LoadFromGraphicID(type.GraphicID);
            }
        }

        public void SlideTo(float slideTo, SimpleTweenFinish callback = null)
        {
            // Stopping the running slide keeps two tweens from writing Y at once. The new slide
            // starts from the current Y.
            if (slideTween.Active)
            {
                slideTween.Stop();
            }
            slideTween.Init(delegate(float y)
            {
                Y = y;
            }, SimpleTween.EaseLinear, Y, slideTo, 0.3f);
            // A null callback leaves any earlier OnFinish on the tween in place.
            if (callback != null)
            {
                slideTween.OnFinish = callback;
            }
        }

        public void MoveTo(Vector2 dest, Vector2? origin = null, float destScale = 1.0f, float duration = 1.8f, Action MoveDone = null, bool directMove = false)
        {
            if (moving == true)
            {
                return;
            }
            moving = true;
            onMoveDone = MoveDone;
            moveWaiter.Init(delegate
            {
                Moved();
            });
            // Without an origin, the chest starts from where it is. With one, it jumps there
            // first.
            if (!origin.HasValue)
            {
                origin = new Vector2(X, Y);
            }
            X = origin.Value.x;
            Y = origin.Value.y;
            SimpleTween.TweenFunction yFunc = SimpleTween.QuadEaseOut;
            if (directMove)
            {
                yFunc = SimpleTween.EaseLinear;
            }
            xTween.Init(delegate(float x)
            {
                X = x;
            }, SimpleTween.QuadEaseOut, origin.Value.x, dest.x, duration);
            // Vertical motion is split in two: first to 50 above the target over two thirds of the
            // duration, then down to the target over one third. With the default 1.8 seconds, the
            // rise takes about 1.19 s and the drop about 0.59 s, while X takes the full 1.8 s.
            yTween.Init(delegate(float y)
            {
                Y = y;
            }, yFunc, origin.Value.y, dest.y - 50, duration * 0.66f);
            // Only ScaleX is compared with destScale; when they match, neither scale tween starts.
            if (destScale != ScaleX)
            {
                xScaleTween.Init(delegate(float xScale)
                {
                    ScaleX = xScale;
                }, SimpleTween.EaseLinear, ScaleX, destScale, duration);
                yScaleTween.Init(delegate(float yScale)
                {
                    ScaleY = yScale;
                }, SimpleTween.EaseLinear, ScaleY, destScale, duration);
            }
            // wait for both X and Y to finish, and then use lower Y
            moveWaiter.Wait();
            // One wait is finished by the X tween and one by the second Y tween, so Moved runs
            // after the later of the two.
            xTween.OnFinish = delegate
            {
                moveWaiter.WaitDone();
            };
            moveWaiter.Wait();
            yTween2.OnFinish = delegate
            {
                moveWaiter.WaitDone();
            };
            if (!directMove)
            {
                // yFunc is read only when yTween finishes, after this reassignment. A normal move
                // therefore rises with QuadEaseOut and drops with QuadEaseIn, while a direct move
                // stays linear both ways.
                yFunc = SimpleTween.QuadEaseIn;
            }
            yTween.OnFinish = delegate
            {
                // Starts from the current Y rather than dest.y - 50, so the drop begins wherever
                // the first tween left the chest.
                yTween2.Init(delegate(float y)
                {
                    Y = y;
                }, yFunc, this.Y, dest.y, duration * 0.33f);
            };
        }

        Action onMoveDone;
        public void Moved()
        {
            if (onMoveDone != null)
            {
                onMoveDone();
            }
            // moving is reset only after the callback runs, so a MoveTo issued from inside that
            // callback is ignored.
            onMoveDone = null;
            moving = false;
        }

        /***
         * Starts opening the chest
         */
        public void DropAndOpen(Vector2 target, Vector2 start)
        {
            X = target.x;
            Y = target.y;
            // The data request goes out before the animation starts, so contents can arrive while
            // the chest is still opening. With a preset loot list, OnDataAcquired fires before any
            // animation.
            MakeOpenChestCall();
            StartOpenAnimation();
        }

        public void StartOpenChest()
        {
            MakeOpenChestCall();
            StartOpenAnimation();
        }

        public void MakeOpenChestCall()
        {
            // Both handler requests ask for one chest and pass OnDataAcquired as the callback.
            // When no source is set, nothing is requested and OnDataAcquired never fires.
            if (loot != null)
            {
                if (OnDataAcquired != null)
                {
                    OnDataAcquired(loot);
                }
            }
            else if (pack != null)
            {
                CrusadersGame.User.UserData.Instance.LootHandler.OpenGenericChestPack(pack, 1, OnDataAcquired);
            }
            else if (type != null)
            {
                CrusadersGame.User.UserData.Instance.LootHandler.OpenGenericChest(type, 1, OnDataAcquired);
            }
        }

        public void StartOpenAnimation()
        {
            explodeWaiter.Init(delegate
            {
                StartExplosion();
            });
            explodeWaiter.Wait();
            // Sequence 1 is the opening animation. Graphics with fewer than 24 frames skip the
            // wait and explode immediately.
            chestGraphic.SetSequence(1, 0, false);
            if (chestGraphic.TotalFrames < 24)
            {
                explodeWaiter.WaitDone();
            }
            else
            {
                // wait till frame 24 and then do explosion
                chestGraphic.StopAtEnd = true;
                // Frame 24 releases the wait and starts the explosion, while the animation keeps
                // playing to its end.
                chestGraphic.SetFrameEvent(1, 24, delegate
                {
                    explodeWaiter.WaitDone();
                });
                // After the first full play, LoopChestGlow restarts at frame 32 each time, so only
                // the later frames repeat.
                chestGraphic.AnimationCompleted = LoopChestGlow;
                chestGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
            }
        }

        void LoopChestGlow(Drawable obj)
        {
            chestGraphic.gotoAndPlay(32, Drawable.PlayMode.Forwards);
        }

        public void StartExplosion()
        {
            // Detaches the animation controller from any drawable before the effects begin.
            controller.SetDrawable(null);
            if (OnExplosionStarted != null)
            {
                OnExplosionStarted();
            }
			explosion.Init(this);
			// FinishExplosion runs at the end. The second delegate relays the midway point to
			// OnExplosionMidWay when a listener is set.
			explosion.StartExposion(FinishExplosion, delegate()
			    {
                    if (OnExplosionMidWay != null)
                    {
                        OnExplosionMidWay();
                    }
                });
            
        }

        void FinishExplosion()
        {
            // Re-adds the chest graphic as a child before listeners learn that the animation is
            // over.
            addChild(chestGraphic);

            if (OnAnimationCompleted != null)
            {
                OnAnimationCompleted();
            }
        }
    }
}
