/*
 * Runs a collectible pickup from the moment it appears to the moment it is collected. Init resets
 * the instance from a GooberData and may be called again on the same object. After an optional
 * delay, DoAnimation adds it to the goober layer and plays a pop, drop or hop tween, which ends by
 * setting onGround. Pickup, which also fires on TTL expiry in Update or from the tutorial timer,
 * or OnClick for click goobers, then plays the pickup effects and a finish animation that ends in
 * Complete or OpenFrameFadeComplete. SetGameController must be called before any pickup or click,
 * since both read its Paused flag.
 */
using UnityEngine;
using System;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen.VisualEffects;

namespace CrusadersGame.GameScreen.Goobers
{
	public class Goober : Drawable
	{
		/// <summary>
		/// Once this many text or flash effects are alive at once, new ones are thinned out instead
		/// of always shown.
		/// </summary>
		private const int MAX_GOOBER_EFFECT_THRESHOLD = 50;
		private const int MAX_GOOBER_EFFECTS_INCREMENT = 25;
		/// <summary>
		/// Shared by every goober: they count the float texts and flashes still playing and are
		/// decremented in each effect's finish callback.
		/// </summary>
		private static int numTextDrawables = 0;
		private static int numFlashDrawables = 0;

		private Drawable graphic = new Drawable();
		private CrusadersGameController gameController;
		
		private bool active = false;
		public bool Active
		{
			get { return active;}
			set { active = false;}
		}

		private bool mouseOver = true;
		public bool MouseOver
		{
			get { return mouseOver; }
		}
		private bool showOnScreen = true;

		private bool onGround = false;
		public bool OnGround
		{
			get { return onGround; }
		}

		public bool ShowOnScreen
		{
			get { return showOnScreen; }
			// Hiding detaches both the graphic and this object from its parent and remembers that
			// parent, so showing again can reattach it to the same parent.
			set
			{
				showOnScreen = value;
				if (showOnScreen)
				{
					addChild(graphic);
					if (removedFromParent != null)
					{
						removedFromParent.addChild(this);
					}
				}
				else
				{
					removeChild(graphic);
					if (Parent != null)
					{
						removedFromParent = Parent;
						Parent.removeChild(this);
					}
				}
			}
		}

		private Drawable removedFromParent;
		private Action<Goober> completeCallback;

		private GooberData gooberData = new GooberData();
		public GooberData GooberDataObj
		{
			get { return gooberData; }
		}

		/// <summary>
		/// Runs on each graphic load and scales the graphic up only when both sides are below
		/// InitHeight, using the smaller ratio. For example, with a minimum of 24 and a 12x16
		/// graphic, the ratios are 2 and 1.5, so the scale is 1.5 and the graphic is not distorted.
		/// </summary>
		private void ScaleGraphicToMinimum(Drawable d)
		{
			float minSize = gooberData.InitHeight;
			float scale = 1;
			if (d.Width < minSize && d.Height < minSize)
			{
				scale = Math.Min(minSize / d.Width, minSize / d.Height);
			}
			d.ScaleX = d.ScaleY = scale;
			graphic.gotoAndStop(0);
		}

		private GooberManager gooberManager;

		private SimpleTimer pickupTimer = new SimpleTimer();
		
		private FloatText floatText = new FloatText();
		public FloatText Text
		{
			get { return floatText; }
		}

		private SimpleTimer delayTimer = new SimpleTimer();


		private Drawable gooberLayer;
		private Drawable gooberFlyLayer;

		public Goober()
		{
			SetGameObjectName("Goober");
			graphic.OnGraphicLoaded += ScaleGraphicToMinimum;
		}

		/// <summary>
		/// Clear comes first so that tweens, timers, the arrow and the parent left over from a
		/// previous use cannot act on the new state.
		/// </summary>
		public void Init(GooberData gooberData, int x, int y, Drawable gooberLayer, Drawable gooberFlyLayer, Action<Goober> completeCallback, float delay = 0, GooberManager gooberManager = null)
		{
			Clear();
			this.gooberManager = gooberManager;
			this.gooberData = gooberData;
			this.gooberLayer = gooberLayer;
			this.gooberFlyLayer = gooberFlyLayer;
			X = x;
			Y = y;
			// This is the base scale that the pickup flip multiplies into, not the displayed
			// scale, which is reset to 1 on the next line.
			scale = 0.5f;
			ScaleX = ScaleY = 1;
			Alpha = 1;
			// Random vertical offset in the range [-20, 40).
			float kappa = (float)(-20 + Utils.RandomDouble() * 60);
			Y += kappa;

			// Pop height is 50 plus a random share of (YRange - 50). With YRange 150 it falls in
			// [50, 150). With the default YRange of 5 the share is negative, so it falls in (5,
			// 50].
			popHeight = (int)(50 + Utils.RandomDouble() * (gooberData.YRange - MAX_GOOBER_EFFECT_THRESHOLD));
			this.completeCallback = completeCallback;

			// The graphic is reloaded only when the image ID or width differs from what is already
			// loaded.
			if (graphic.Graphic == null || graphic.Graphic.ID != gooberData.DropGraphicID || graphic.Graphic.Size.Width != gooberData.InitWidth)
			{
				graphic.LoadFromGraphicID(gooberData.DropGraphicID, gooberData.InitWidth, gooberData.InitHeight);
				graphic.SetGameObjectName("Goober Graphic");
			}
			showOnScreen = true;
			removedFromParent = null;
			addChild(graphic);
			graphic.gotoAndPlay(1, Drawable.PlayMode.Forwards);
			active = true;
			onGround = false;

			removeChild(arrow);
			delayTimer.Stop();

			if (delay > 0)
			{
				delayTimer.Start(delay,DoAnimation);
			}
			else
			{
				DoAnimation();
			}

			if (gooberData.ActivationType == GooberData.ActivateType.Click)
			{
				MouseChildren = true;
				MouseEnabled = true;
				// Removing the handler before adding it keeps a reused goober from ending up with
				// two OnClick subscriptions.
				graphic.Events.MouseDown -= OnClick;
				graphic.Events.MouseDown += OnClick;
			}
			else
			{
				MouseChildren = false;
				MouseEnabled = false;
				graphic.Events.MouseDown -= OnClick;
			}

			
		}

		/// <summary>
		/// Called directly or by delayTimer, so the goober only joins the layer once its delay has
		/// passed.
		/// </summary>
		protected void DoAnimation()
		{
			if (showOnScreen)
			{
				gooberLayer.addChild(this);
			}
			switch (gooberData.Animation)
			{
				case GooberData.AnimationType.PopOut: PopOut(); break;
				case GooberData.AnimationType.Drop: Drop(); break;
				case GooberData.AnimationType.Hop: Hop(); break;
			}
		}

		/// <summary>
		/// X drifts to a random point within XRange on either side over the whole PopTime. Y rises
		/// popHeight in the first half, and PopTop brings it back down in the second half.
		/// </summary>
		public void PopOut()
		{
			SoundPlayer.Instance.PlaySound(25, 0.5f, true);
			tweenX.Init(
				(x) => X = x,
				SimpleTween.QuadEaseOut,
				X,
				(float)(X - gooberData.XRange + Utils.RandomDouble() * gooberData.XRange * 2),
				gooberData.PopTime,
				false
			);
			tweenY.Init(
				(y) => Y = y,
				SimpleTween.QuadEaseOut,
				Y,
				Y - popHeight,
				gooberData.PopTime / 2,
				false
			);

			tweenY.OnFinish = PopTop;
		}
		protected void PopTop()
		{
			tweenY.Init(
				(y) => Y = y,
				SimpleTween.QuadEaseIn,
				Y,
				Y + popHeight,
				gooberData.PopTime / 2,
				false
			);

			tweenY.OnFinish = AnimationComplete;

			
		}

		/// <summary>
		/// Both tween targets are read before Y is set to -20, so the goober falls from -20 to its
		/// original Y.
		/// </summary>
		public void Drop()
		{
			tweenX.Init(
				(x) => X = x,
				SimpleTween.EaseLinear,
				X,
				(float)(X - gooberData.XRange + Utils.RandomDouble() * gooberData.XRange * 2),
				gooberData.DropTime,
				false
			);
			tweenY.Init(
				(y) => Y = y,
				SimpleTween.QuadEaseOut,
				-20,
				Y,
				gooberData.DropTime,
				false
			);
			Y = -20;
			tweenY.OnFinish = AnimationComplete;
		}

		/// <summary>
		/// The final step of PopOut and Drop. Once onGround is set, Pickup and OnClick are
		/// accepted. With the tutorial's short_goobers option, pickup happens on its own one second
		/// later.
		/// </summary>
		protected void AnimationComplete()
		{
			if (gooberData != null && gooberData.Payload != null && gooberData.Payload.Type == GooberPayload.PayloadType.Event)
			{
				gameController.TutorialEvents.FireEventTokenDropped();
			}
			onGround = true;

			if (gameController != null && gameController.TutorialActive && gameController.TutorialController.Option("short_goobers"))
			{
				pickupTimer.Start(1,()=>Pickup(0) );
			}
		}

		private void Hop()
		{
			bounceTween.Init(this, new Vector2(X, Y), new Vector2(gooberData.FlyX, gooberData.FlyY), 8, 0.1f, null, HopComplete);
		}

		/// <summary>
		/// Hop ends with an arrow that points down at the goober, instead of the completion step
		/// that PopOut and Drop use.
		/// </summary>
		protected void HopComplete(Drawable bounceObj)
		{
			PointToGoober();
			onGround = true;
		}

		protected Drawable arrow;
		/// <summary>
		/// The arrow is created once and reused. It starts 300 units above and eases down over one
		/// second to just above the top of the scaled graphic.
		/// </summary>
		private void PointToGoober()
		{
			if (arrow == null)
			{
				arrow = new Drawable("CampaignDialog_MapIcon_Arrow_Clip");
				arrow.SetGameObjectName("Goober Arrow");
			}
			arrow.Rotation = -90;
			addChild(arrow);
			arrow.X = 0;
			arrow.Y = -300;

			float toY = graphic.Y - graphic.Height * graphic.ScaleY;
			arrowTween.Init(
				(y) => arrow.Y = y,
				SimpleTween.QuadEaseOut,
				arrow.Y,
				toY,
				1
			);
		}

		protected SimpleTween arrowTween = new SimpleTween();
		protected SimpleTween tweenX = new SimpleTween();
		protected SimpleTween tweenY = new SimpleTween();
		private float popHeight = 30;
		private BounceTween bounceTween = new BounceTween();

		public System.Action<Goober> OnPickUp;

		/// <summary>
		/// Returns false while paused or before landing. Clearing onGround straight away makes any
		/// second call return false, so one goober cannot be picked up twice.
		/// </summary>
		public bool Pickup(float delay = 0)
		{
			if (gameController.Paused)
			{
				return false;
			}

			if (!onGround)
			{
				return false;
			}
			
			onGround = false;
			if (delay == 0)
			{
				PickupAfterDelay();
			}
			else
			{
				delayTimer.Start(delay, PickupAfterDelay);
			}
			return true;
		}

		SimpleTween flipTween = new SimpleTween();
		SimpleTween scaleTween = new SimpleTween();
		
		/// <summary>
		/// Fires OnPickUp, swaps in the pickup graphic at double size, then either plays that
		/// graphic's own frames once or runs a flip. Both paths lead to StartFinishAnimation.
		/// </summary>
		public void PickupAfterDelay()
		{
			removeChild(arrow);

			if (OnPickUp != null)
			{
				OnPickUp(this);
			}

			if (showOnScreen)
			{
				graphic.LoadFromGraphicID(
					gooberData.PickupGraphicID,
					gooberData.InitWidth * 2,
					gooberData.InitHeight * 2
				);
			}

			if (gooberData.PickupAnimationOnGooberGraphic && graphic.TotalFrames > 1)
			{
				graphic.StopAtEnd = true;
				graphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
				graphic.AnimationCompleted = (Drawable d) => { StartFinishAnimation(); };
			}
			else
			{


				// ScaleX follows cos(t) while t runs from 0 to 2π·FlipCount, so each FlipCount
				// turns the sprite edge-on and back once. Meanwhile scaleTween drives scale over
				// the first half of FlipTime.
				flipTween.Init(
					(t) =>
					{
						ScaleX = Mathf.Cos(t) * scale;
						ScaleY = scale;
					},
					SimpleTween.EaseLinear,
					0,
					(float)(Math.PI * 2 * gooberData.FlipCount),
					gooberData.FlipTime,
					false
				);
				flipTween.OnFinish = StartFinishAnimation;

				scaleTween.Init(
					(t) => scale = t,
					SimpleTween.QuadEaseOut,
					gooberData.PickupPopScaleStart,
					gooberData.PickupPopScaleEnd,
					gooberData.FlipTime / 2);

				tweenY.Init(
					(y) => Y = y,
					SimpleTween.QuadEaseOut,
					Y,
					Y - 50,
					gooberData.FlipTime
				);
				// Clears the handler left from the landing animation, so this 50-unit rise does
				// not run AnimationComplete again.
				tweenY.OnFinish = null;
			}

			if (showOnScreen)
			{
				if (gooberData.Text != string.Empty)
				{
					bool showText = true;
					// Above the threshold, an effect shows only when the count is divisible by
					// count/25. At 60 the divisor is 2, so only even counts show. At 76 the
					// divisor is 3 and 76 % 3 = 1, so that one is skipped. The divisor is at least
					// 2 here, never zero.
					if (numTextDrawables >= MAX_GOOBER_EFFECT_THRESHOLD)
					{
						showText = (numTextDrawables % (numTextDrawables/MAX_GOOBER_EFFECTS_INCREMENT) == 0);
					}

					if (showText)
					{
						if (gooberData.Payload.Type == GooberPayload.PayloadType.Gold || gooberData.Payload.Type == GooberPayload.PayloadType.Ruby)
						{
							// Gold and ruby amounts are added into a float text already near this
							// point when one exists, instead of starting a new one.
							FloatText nearbyFloatText = gooberManager.GetNearbyFloatText((int)X, (int)Y);
							if (nearbyFloatText == null)
							{
								floatText.Play(gooberData.Payload.Amount, gooberData.Text, gooberData.TextColor, (int)X, (int)Y, () =>
								{
									numTextDrawables--;
								}, gooberFlyLayer);
								numTextDrawables++;
							}
							else
							{
								nearbyFloatText.AddAmount(gooberData.Payload.Amount);
							}
						}
						else
						{
							floatText.Play(gooberData.Text, gooberData.TextColor, (int)X, (int)Y, () =>
							{
								numTextDrawables--;
							}, gooberFlyLayer);
							numTextDrawables++;
						}
					}
				}
			}

			if (showOnScreen && gooberData.FlashOnPickup)
			{
				bool showFlash = true;
				if (numFlashDrawables >= MAX_GOOBER_EFFECT_THRESHOLD)
				{
					showFlash = (numFlashDrawables % (numFlashDrawables/MAX_GOOBER_EFFECTS_INCREMENT) == 0);
				}

				if (showFlash)
				{
					// The flash reuses the pickup image at 48x48, drawn additively, and fades in
					// over half a second before it is removed.
					flashDrawable.LoadFromGraphicID(gooberData.PickupGraphicID, 48, 48);
					flashDrawable.GetSprite().Additive = true;

					SimpleTween flashTween = new SimpleTween((a) => { flashDrawable.Alpha = a; }, SimpleTween.QuadEaseOut, 0, 1, 0.5f);
					addChild(flashDrawable);

					numFlashDrawables++;
					flashTween.OnFinish = () => { 
						numFlashDrawables--;
						removeChild(flashDrawable);
					};
				}
			}
		}

		/// <summary>
		/// Clearing AnimationCompleted stops the pickup graphic's frame animation from starting the
		/// finish sequence a second time.
		/// </summary>
		protected void StartFinishAnimation()
		{
			graphic.AnimationCompleted = null;
			switch (gooberData.FinishAnimation)
			{
				case GooberData.FinishAnimationType.Fly: Fly(); break;
				case GooberData.FinishAnimationType.Fade: Fade(); break;
				case GooberData.FinishAnimationType.OpenFrameFade: OpenFrameFade(); break;
			}
		}

		/// <summary>
		/// Alpha tweens from 2 to 0 and is capped at 1, so the graphic stays fully opaque until the
		/// value drops below 1. completeCallback fires at the start, while the fade is still
		/// running.
		/// </summary>
		public void OpenFrameFade()
		{
			graphic.SetSequence(1, 0);
			graphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
			tweenY.Init(
				(a) => Alpha = Math.Min(1, a),
				SimpleTween.QuadEaseOut,
				2,
				0,
				2
			);
			tweenY.OnFinish = OpenFrameFadeComplete;
			if (completeCallback != null)
			{
				completeCallback(this);
			}
		}

		/// <summary>
		/// Only detaches the goober and marks it inactive. Complete is not called here, so
		/// completeCallback does not run a second time.
		/// </summary>
		public void OpenFrameFadeComplete()
		{
			if (Parent != null)
			{
				Parent.removeChild(this);
			}
			active = false;
		}

		public void Fade()
		{
			if (showOnScreen)
			{
				gooberFlyLayer.addChild(this);
			}
			tweenY.Init(
				(a) => Alpha = a,
				SimpleTween.QuadEaseOut,
				1,
				0,
				2
			);
			tweenY.OnFinish = FadeComplete;
		}

		public void FadeComplete()
		{
			Complete();			
		}
		
		/// <summary>
		/// A GooberFlyLocation function overrides FlyX and FlyY. Its point is divided by the fly
		/// layer's X scale, so a point of (400, 200) on a layer scaled 2 becomes (200, 100). The
		/// result is written back into the shared GooberData.
		/// </summary>
		public void Fly()
		{
			if (showOnScreen)
			{
				gooberFlyLayer.addChild(this);
			}
			if (gooberData.GooberFlyLocation != null)
			{
				float scaleFactor = 1 / gooberFlyLayer.ScaleX;
				Vector2 loc = gooberData.GooberFlyLocation();
				gooberData.FlyX = (int) (loc.x * scaleFactor);
				gooberData.FlyY = (int) (loc.y * scaleFactor);
			}
			tweenX.Init(
				(x) => X = x,
				SimpleTween.QuadEaseOut,
				X,
				gooberData.FlyX,
				gooberData.FlyTime
			);
			tweenY.Init(
				(y) => Y = y,
				SimpleTween.QuadEaseOut,
				Y,
				gooberData.FlyY,
				gooberData.FlyTime
			);
			scaleTween.Init(
				(t) =>
				{
					scale = t;
					ScaleX = scale;
					ScaleY = scale;
				},
				SimpleTween.QuadEaseOut,
				1,
				0.7f,
				gooberData.FlyTime
			);
			tweenY.OnFinish = FlyComplete;
		}

		public void FlyComplete()
		{
			Complete();
		}

		/// <summary>
		/// Clear runs before the callback, so the callback receives a goober that is already
		/// stopped and detached.
		/// </summary>
		public void Complete()
		{
			Clear();
			if (completeCallback != null)
			{
				completeCallback(this);
			}
		}
		private float groundMovementAccumulation;

		/// <summary>
		/// For mouse-over goobers, movement builds up and X shifts left only in whole units. At a
		/// rate of 30 and a timeElapsed of 0.05, 1.5 builds up, X moves by 1 and 0.5 carries over.
		/// </summary>
		public void Update(float timeElapsed, float groundMovementRate = 30)
		{
			if (gooberData.ActivationType == GooberData.ActivateType.MouseOver)
			{
				groundMovementAccumulation += timeElapsed * groundMovementRate;
				while (groundMovementAccumulation > 1)
				{
					groundMovementAccumulation -= 1;
					X -= 1;
				}
			}

			// TTL counts down only when the rate is zero. After it expires, Pickup is retried
			// every update until it succeeds, because it returns false while paused or before
			// landing.
			if (groundMovementRate == 0)
			{
				gooberData.TTL -= timeElapsed;
				if (gooberData.TTL <= 0)
				{
					ShowOnScreen = true;
					Pickup(0);
				}
			}
		}

		private Vector2 p1 = new Vector2();
		private Vector2 p2 = new Vector2();

		/// <summary>
		/// Straight-line distance from the given point to this goober's X and Y, in the goober's
		/// own coordinate space.
		/// </summary>
		public float DistanceTo(float x, float y)
		{
			p1.x = x;
			p1.y = y;
			p2.x = X;
			p2.y = Y;

			return (p1 - p2).magnitude;
		}
		/// <summary>
		/// Same guards as Pickup, but it skips PickupAfterDelay, so OnPickUp, the text and the
		/// flash do not occur. The handler is removed so later clicks have no effect.
		/// </summary>
		public void OnClick(Drawable d)
		{
			if (gameController.Paused)
			{
				return;
			}

			if (!onGround)
			{
				return;
			}
			graphic.Events.MouseDown -= OnClick;
			if (gooberData != null && gooberData.Clicked != null)
			{
				gooberData.Clicked();
			}
			StartFinishAnimation();
		}
		
		private float scale = 1;

		public void SetGameController(CrusadersGameController gameController)
		{
			this.gameController = gameController;
		}

		private Drawable flashDrawable = new Drawable();

		/// <summary>
		/// Stops the timers and most of the tweens, removes the arrow, halts the graphic and
		/// detaches this object from its parent.
		/// </summary>
		public void Clear()
		{
			delayTimer.Stop();
			tweenX.Stop();
			tweenY.Stop();
			pickupTimer.Stop();
			arrowTween.Stop();
			removeChild(arrow);
			flipTween.Stop();
			scaleTween.Stop();
			Active = false;
			graphic.stop();
			graphic.AnimationCompleted = null;
			RemoveFromParent();
		}

		/// <summary>
		/// Settings for one goober: its images, entry animation, activation type, finish animation,
		/// payload and timings. Update decrements TTL in place.
		/// </summary>
		public class GooberData
		{
			public enum AnimationType { PopOut, Drop, Hop }
			public enum ActivateType { MouseOver, Click }
			public enum FinishAnimationType { Fly, Fade, OpenFrameFade }

			public bool FromBoss = false;
			public ActivateType ActivationType = ActivateType.MouseOver;

			public int DropGraphicID;
			public int PickupGraphicID;
			public Action Clicked = null;
			public Func<Vector2> GooberFlyLocation;
			public AnimationType Animation;
			public FinishAnimationType FinishAnimation;
			public bool FlashOnPickup = false;
			public bool PickupAnimationOnGooberGraphic { get; internal set; }

			public int XRange = 5;
			public int YRange = 5;
			public int FlyX = -1;
			public int FlyY = -1;

			public string Text = string.Empty;

			public float DropTime = 0.5f;
			public float HopTime = 2;
			public float PopTime = 0.5f;

			public float FlipTime = 0.3f;
			public float FlipCount = 1;
			public float PickupPopScaleStart = 1;
			public float PickupPopScaleEnd = 1;

			public float FlyTime = 0.5f;

			public int InitWidth = 24;
			public int InitHeight = 24;

			public float TTL = 15;
			public string GooberType = "generic";
			public GooberPayload Payload = new GooberPayload();
			private Color textColor = Color.white;

			public Color TextColor
			{
				get { return textColor; }
				set { textColor = value; }
			}

			public GooberData()
			{

			}

			public GooberData(int dropGraphicID, int pickupGraphicID, string text = "", int flyX = -1, int flyY = -1, int initWidth = 24, int initHeight = 24)
			{
				Init(dropGraphicID, pickupGraphicID, text, flyX, flyY, initWidth, initHeight);
			}

			public GooberData(int dropGraphicID, int pickupGraphicID, string text = "", Func<Vector2> GooberFlyLocation = null, int initWidth = 24, int initHeight = 24)
			{
				this.GooberFlyLocation = GooberFlyLocation;
				Init(dropGraphicID, pickupGraphicID, text, -1, -1, initWidth, initHeight);
			}

			/// <summary>
			/// Resets ActivationType to MouseOver, so InitClick has to be called after this method.
			/// </summary>
			public void Init(int dropGraphicID, int pickupGraphicID, string text = "", int flyX = -1, int flyY = -1, int initWidth = 24, int initHeight = 24)
			{
				ActivationType = ActivateType.MouseOver;
				DropGraphicID = dropGraphicID;
				PickupGraphicID = pickupGraphicID;
				Text = text;
				
				FlyX = flyX;
				FlyY = flyY;

				InitWidth = initWidth;
				InitHeight = initHeight;
			}

			/// <summary>
			/// Each of these Init methods chooses the entry animation that DoAnimation runs and
			/// sets the ranges that animation reads.
			/// </summary>
			public void InitPopOut(int xRange, int yRange)
			{
				Animation = AnimationType.PopOut;
				XRange = xRange;
				YRange = yRange;
			}

			public void InitDrop(int dropRangeX)
			{
				Animation = AnimationType.Drop;
				XRange = dropRangeX;
			}

			public void InitHop()
			{
				Animation = AnimationType.Hop;
			}

			public void InitClick(Action clicked)
			{
				ActivationType = ActivateType.Click;
				Clicked = clicked;
			}
		}
	}
}
