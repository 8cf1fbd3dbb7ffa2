/*
 * Represents one position in a hero formation: it holds at most one Hero, draws that hero and a
 * set of extra layers on the shared character layer, and routes mouse, drag, damage, healing and
 * attack timing for that hero. Each visual layer is registered in allClips with a
 * FormationClipInfo that decides when the layer is on stage and how its depth is computed, so
 * MoveSlot, UpdateFormationSlotClips and CalculateClipZ all work from that one table. Placing a
 * hero goes through Init, which first unhooks the previous hero through HeroRemovedFromSlot and
 * ClearHero. It then hooks the new one in HeroAddedToSlot, subscribing to its health, overlay and
 * incoming formation ability events. Update is meant to run every frame: it ages ranged attackers,
 * advances the hero's battle timers and starts attacks. Console builds add gamepad-driven dragging
 * and extra effect drawables, which are only attached when GameSettings.IsConsole is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.FormationEffectIndicators.FormationArrows;
using CrusadersGame.GameScreen.Formations;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Display.LiveEffects;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;
using CrusadersGame.GameScreen.Formations.Character;
using CrusadersGame.GameUtils;
using UnityGameEngine.GamePad;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.FormationEffectIndicators;
using CrusadersGame.GameChanges;

namespace CrusadersGame.GameScreen
{
	public class FormationSlot : IEffectOwner, ISource<Hero>, IArrowEndpoint, ICrusadersObject
	{
		public static readonly int SlotSize = 64;
		/// <summary>
		/// Static, so it is shared by every slot: Clear sends at most five blocked-slot reports for
		/// the whole process, however many slots exist.
		/// </summary>
		private static int haveReportedBlockedSlot = 5;
		/// <summary>
		/// Static pools shared by every slot; an overlay drawable goes back to this pool when its
		/// reference count in RemoveOverlayGraphic reaches zero.
		/// </summary>
		private static ObjectPool<Drawable> overlayPool = new ObjectPool<Drawable>();
		/// <summary>
		/// Bubbles are created as FormationBubbleInCircle and are returned by CheckBubbleHasEffects
		/// or ClearHero.
		/// </summary>
		private static ObjectPool<FormationSlotEffectIndicator, CrusadersGameController> bubblePool = new ObjectPool<FormationSlotEffectIndicator, CrusadersGameController>(typeof(FormationBubbleInCircle));
		/// <summary>
		/// Copied from the slot definition in InitFormation; it stays -1 until then.
		/// </summary>
		public int SlotID = -1;
		/// <summary>
		/// When false, HeroAddedToSlot skips hero.SlotUpdated, so the hero is not told about this
		/// slot.
		/// </summary>
		public bool SetSlotIdOnInsert = true;

		/// <summary>
		/// Placement rule for one layer in allClips: when the layer is on stage, which depth band
		/// it sorts in, its depth offset inside that band, its position offset from the slot, and
		/// the base name of its game object.
		/// </summary>
		private struct FormationClipInfo
		{
			/// <summary>
			/// UpdateFormationSlotClips attaches AlwaysAdded layers on every call and AddedWithHero
			/// layers only while a hero is seated. It detaches StartRemoved layers, which are
			/// attached elsewhere: ShowBlockedGraphic, ShowHeroUIDisplays, and Init for the
			/// companion.
			/// </summary>
			public enum ClipState
			{
				AlwaysAdded,
				AddedWithHero,
				StartRemoved
			}
			/// <summary>
			/// Below and Above put a layer in fixed bands far under or far over every Hero-band
			/// clip; see CalculateClipZ.
			/// </summary>
			public enum SortMode
			{
				Below,
				Hero,
				Above
			}
			public ClipState DefaultState;
			public SortMode Sort;
			public float DepthOffset;
			public Vector2 Offset;
			/// <summary>
			/// Null leaves the game object name untouched in UpdateFormationSlotClips.
			/// </summary>
			public string BaseClipName;

			public FormationClipInfo(ClipState defaultState, SortMode sort, float depthOffset, string baseClipName = null, Vector2 offset = new Vector2())
			{
				DefaultState = defaultState;
				Sort = sort;
				DepthOffset = depthOffset;
				Offset = offset;
				BaseClipName = baseClipName;
			}
		}

		/// <summary>
		/// Containers for overlays. Slot extras stay at the slot position, while hero extras are
		/// re-placed in each Update to follow the hero graphic.
		/// </summary>
		private Drawable slotExtrasOver = new Drawable();
		private Drawable slotExtrasUnder = new Drawable();
		private Drawable heroExtrasOver = new Drawable();
		private Drawable heroExtrasUnder = new Drawable();
		private Drawable selectUnder = new Drawable();
		private Drawable slotButtonsOver = new Drawable();
		/// <summary>
		/// Drop-target marker for drags; it is visible only when both formationCircleShown and
		/// heroShown are true.
		/// </summary>
		private Drawable formationCircle = new Drawable("HeroCircleHover");
		/// <summary>
		/// Added to slotBasePosition for AttackX and AttackY, so a base of (100, 200) gives an
		/// attack point of (132, 232).
		/// </summary>
		private Vector2 attackOffset = new Vector2(32, 32);

		/// <summary>
		/// OnDragging fires when a drag starts. OnDragged fires when it ends: its flag is true for
		/// a completed drop and false when ClearHero or Killed abort the drag.
		/// </summary>
		public Action<FormationSlot> OnSlotHeroChange;
		public Action<FormationSlot, Vector2> OnDragging;
		public Action<FormationSlot, Vector2, bool> OnDragged;

		protected Hero hero;
		/// <summary>
		/// Set from Utils.NowTime() in Update whenever a new attack starts.
		/// </summary>
		public uint LastAttackedTime;
		private bool locked;
		private FormationSlotSorting slotSort;

		/// <summary>
		/// Character layer of the game screen; AddClip parents every clip in allClips here.
		/// </summary>
		private Drawable layer;
		private FormationCharacter heroGraphic;
		private FormationCharacter companionGraphic;

		private ActiveHeroUIOverlay heroUIOverlay;
		/// <summary>
		/// Slot-level effect collection; while a hero is seated it becomes the parent of the hero's
		/// own collection.
		/// </summary>
		protected EffectKeyCollection effects;
		/// <summary>
		/// One bubble per effect source. A bubble serves both the formation ability handlers and
		/// the seated hero's incoming ability sources.
		/// </summary>
		private Dictionary<Effect, FormationSlotEffectIndicator> bubblesBySource = new Dictionary<Effect, FormationSlotEffectIndicator>();
		private HashSet<EffectKeyHandler> formationAbilityEffects = new HashSet<EffectKeyHandler>();
		private FormationSlotArrowGenerator formationAbilityArrows = new FormationSlotArrowGenerator();
		private FormationBubbleStack bubbleStack;
		protected Formation parentFormation;
		protected bool isRealSlot;

		/// <summary>
		/// These three flags are combined in UpdateClipsVisibility and have no effect until it
		/// runs.
		/// </summary>
		private bool formationCircleShown = false;
		private bool heroShown = true;
		private bool effectBubblesVisible = true;

		private bool uiShown = true;
		/// <summary>
		/// Drives the hero UI alpha for faded ShowUI and HideUI calls.
		/// </summary>
		private SimpleTween uiFadeTween = new SimpleTween();

		/// <summary>
		/// Mobile auto-hide for arrows that a click has toggled on; it fires after 3 seconds.
		/// </summary>
		private SimpleTimer hideToggledArrowsTimer = new SimpleTimer();

		/// <summary>
		/// Effects the current game rules grant to this slot; rebuilt in InitFormation and applied
		/// to whichever hero sits here.
		/// </summary>
		private List<Effect> additionalEffects = new List<Effect>();

		/// <summary>
		/// Scratch list reused by Update, so the ranged dictionary is never changed while it is
		/// being enumerated.
		/// </summary>
		private List<MonsterTarget> tmpRangedAttackers = new List<MonsterTarget>();
		/// <summary>
		/// Melee attackers that have reached the slot, next to ranged attackers mapped to the
		/// seconds of attacker status they have left.
		/// </summary>
		private HashSet<Monster> attackingMonsters = new HashSet<Monster>();
		private Dictionary<MonsterTarget, double> attackingRangedMonsters = new Dictionary<MonsterTarget, double>();

		private HashSet<ParryDamageHandler> parryEffects = new HashSet<ParryDamageHandler>();

		/// <summary>
		/// Registry of every layer this slot places on the character layer; MoveSlot,
		/// ClearDrawables, ClearGraphic and UpdateFormationSlotClips iterate it.
		/// </summary>
		private Dictionary<Drawable, FormationClipInfo> allClips = new Dictionary<Drawable, FormationClipInfo>();
		/// <summary>
		/// Per-slot pool for the drawables of PlayOneTimeClip.
		/// </summary>
		private ObjectPool<Drawable> clipPool = new ObjectPool<Drawable>();

		/// <summary>
		/// The base is the home position set by SetBasePosition. slotPosition is the current
		/// position; it can differ after MoveSlot until Clear moves the slot back to base.
		/// </summary>
		private Vector2 slotBasePosition;
		private Vector2 slotPosition;

		private bool mouseOver;
		/// <summary>
		/// Set by ShowFormationCircle when stickUntilDraggedInto is passed. While it is true, hide
		/// requests are ignored, and Init with a non-null hero resets it.
		/// </summary>
		private bool stickFormationCircleUntilDraggedInto;

		/// <summary>
		/// Limits pain sounds to one per painSoundMinTime seconds; lastPainSoundIndex keeps the
		/// same clip from playing twice in a row.
		/// </summary>
		private SimpleTimer painSoundTimer = new SimpleTimer();
		private int lastPainSoundIndex = -1;

		#region Graphics
		private Drawable blockedGraphic;

		protected Drawable dragClip = new Drawable();
		private OutlineEffect dragClipOutline = new OutlineEffect();

		/// <summary>
		/// Reference-counted overlays keyed by source: adding the same source twice shares one
		/// drawable, and it takes two removals to free it.
		/// </summary>
		private Dictionary<OverlaySource, SlotOverlayInfo> overlayGraphics = new Dictionary<OverlaySource, SlotOverlayInfo>();

		private enum SlotOverlayLocation
		{
			Hero,
			Slot
		}

		private class SlotOverlayInfo
		{
			public int Count;
			public Drawable Overlay;
			public SlotOverlayLocation Location;
		}

		/// <summary>
		/// Dictionary key for overlays. As a struct it compares by field values, so sources with
		/// the same GraphicDef but different HeroOverlay values are separate entries.
		/// </summary>
		public struct OverlaySource
		{
			public GraphicDef GraphicDef;
			public Hero.OverlayGraphic HeroOverlay;

			public OverlaySource(GraphicDef graphicDef)
			{
				GraphicDef = graphicDef;
				HeroOverlay = null;
			}

			/// <summary>
			/// Takes the GraphicDef from the hero overlay, so both fields are set.
			/// </summary>
			public OverlaySource(Hero.OverlayGraphic heroOverlay)
			{
				GraphicDef = heroOverlay.Def;
				HeroOverlay = heroOverlay;
			}
		}
		#endregion

		private FormationSlotDef slotDef;

		/// <summary>
		/// True while a slot-hero-changed notification waits for formation events to be unblocked.
		/// </summary>
		private bool needsSlotHeroChangedEvent;

		public enum AttackingMonsterChangeType
		{
			MonsterStartedAttacking,
			MonsterStoppedAttacking
		}

		public Action<FormationSlot, AttackingMonsterChangeType> OnAttackingMonstersChanged;

		/// <summary>
		/// Last known alive state; HealthChanged compares against it to detect deaths and revivals.
		/// </summary>
		private bool heroAlive;

		/// <summary>
		/// ShowUI and HideUI also use this value as the duration of a full-range fade.
		/// </summary>
		private const float painSoundMinTime = 0.25f;

		protected bool isDragging;

		/// <summary>
		/// Builds all layers, registers them in allClips with their depth rules, and subscribes to
		/// game, background and area events. Field initializers run before this body, so the
		/// console drawables declared further down already exist here.
		/// </summary>
		public FormationSlot(Formation parentFormation, bool isRealSlot = true)
		{
			layer = parentFormation.GameController.GameScreen.CharacterLayer;
			this.parentFormation = parentFormation;
			this.isRealSlot = isRealSlot;

			heroGraphic = new FormationCharacter(this);
			heroGraphic.HeroGraphic.FlattenedAlpha = true;
			companionGraphic = new FormationCharacter(this);
			companionGraphic.HeroGraphic.FlattenedAlpha = true;

			heroUIOverlay = new ActiveHeroUIOverlay(parentFormation.ActiveCampaign, this);

			// Adding or removing an effect key on the slot collection may attach or detach a
			// permanent overlay graphic.
			effects = new EffectKeyCollection(parentFormation.ActiveCampaign, this, parentFormation.ActiveCampaign.EffectKeys);
			effects.EffectKeyAdded += CheckAddPermanentEffectOverlay;
			effects.EffectKeyRemoved += CheckRemovePermanentEffectOverlay;

			formationCircle.Alpha = 0.7f;

			// Mobile formations show the dragged hero at 1.7 times its size.
			if (UISettings.MobileFormation)
			{
				dragClip.ScaleX = 1.7f;
				dragClip.ScaleY = 1.7f;
			}

			formationAbilityArrows.Init(this, true);

			parentFormation.GameController.OnPause += GamePaused;
			parentFormation.GameController.OnResume += GameResumed;
			parentFormation.GameController.Area.ScrollingBackground.OnResume += BackgroundResumed;
			parentFormation.GameController.Area.ScrollingBackground.OnPause += BackgroundPaused;
			parentFormation.GameController.ActiveCampaignData.EventDispatcher.AreaChanged += AreaChanged;

			// Must be set before the HideHero call below, because UpdateClipsVisibility reads
			// bubbleStack.
			bubbleStack = heroUIOverlay.BubbleStack;

			blockedGraphic = new Drawable("AdventureIncompleteX");

			// Registration order does not matter, because depth comes from the band and
			// DepthOffset. In the Below band the offsets run from -1 for the formation circle down
			// to -5 for selectUnder. In the Hero band they run from 0 for the hero graphic up to 4
			// for the slot buttons, and the companion uses 40 and is shifted by (45, 40). The
			// blocked graphic sits in the Above band, 40 units up.
			allClips.Add(blockedGraphic, new FormationClipInfo(FormationClipInfo.ClipState.StartRemoved, FormationClipInfo.SortMode.Above, 1, "BlockedGraphic", new Vector2(0, -40)));
			allClips.Add(heroUIOverlay.OverLayer, new FormationClipInfo(FormationClipInfo.ClipState.StartRemoved, FormationClipInfo.SortMode.Hero, 3, "HeroUIOver"));
			allClips.Add(slotExtrasOver, new FormationClipInfo(FormationClipInfo.ClipState.AddedWithHero, FormationClipInfo.SortMode.Hero, 2, "SlotExtrasOver"));
			allClips.Add(heroExtrasOver, new FormationClipInfo(FormationClipInfo.ClipState.AddedWithHero, FormationClipInfo.SortMode.Hero, 1, "HeroExtrasOver"));
			allClips.Add(heroGraphic, new FormationClipInfo(FormationClipInfo.ClipState.AddedWithHero, FormationClipInfo.SortMode.Hero, 0));
			allClips.Add(companionGraphic, new FormationClipInfo(FormationClipInfo.ClipState.StartRemoved, FormationClipInfo.SortMode.Hero, 40, null, new Vector2(45, 40)));
			allClips.Add(formationCircle, new FormationClipInfo(FormationClipInfo.ClipState.AlwaysAdded, FormationClipInfo.SortMode.Below, -1, "FormationCircle"));
			allClips.Add(heroUIOverlay.UnderLayer, new FormationClipInfo(FormationClipInfo.ClipState.StartRemoved, FormationClipInfo.SortMode.Below, -2, "HeroUIUnder"));
			allClips.Add(heroExtrasUnder, new FormationClipInfo(FormationClipInfo.ClipState.AddedWithHero, FormationClipInfo.SortMode.Below, -3, "HeroExtrasUnder"));
			allClips.Add(slotExtrasUnder, new FormationClipInfo(FormationClipInfo.ClipState.AddedWithHero, FormationClipInfo.SortMode.Below, -4, "SlotExtrasUnder"));
			allClips.Add(selectUnder, new FormationClipInfo(FormationClipInfo.ClipState.AlwaysAdded, FormationClipInfo.SortMode.Below, -5, "SelectUnder"));
			allClips.Add(slotButtonsOver, new FormationClipInfo(FormationClipInfo.ClipState.AlwaysAdded, FormationClipInfo.SortMode.Hero, 4, "SlotButtonsOver"));

			// Tags each registered layer with its owning slot.
			foreach (var clip in allClips.Keys)
			{
				clip.UserData = this;
			}

			// These layers and their children take no mouse input.
			formationCircle.MouseEnabled = false;
			slotExtrasOver.MouseEnabled = false;
			slotExtrasOver.MouseChildren = false;
			slotExtrasUnder.MouseEnabled = false;
			slotExtrasUnder.MouseChildren = false;
			heroExtrasOver.MouseEnabled = false;
			heroExtrasOver.MouseChildren = false;
			heroExtrasUnder.MouseEnabled = false;
			heroExtrasUnder.MouseChildren = false;
			slotButtonsOver.MouseEnabled = false;
			slotButtonsOver.MouseChildren = false;

			formationCircle.SetGameObjectName("FormationCircle");

			// Slots start with the hero hidden until ShowHero is called.
			HideHero();

			// On console, subscriptions to gold, slot, seat and DPS events drive the upgrade,
			// hero-available and top-DPS indicators.
			if (GameSettings.IsConsole)
			{
				parentFormation.ActiveCampaign.EventDispatcher.GoldChanged += GoldChangedEvent;
				parentFormation.ActiveCampaign.EventDispatcher.HeroSlotChanged += SlotChangedEvent;
				parentFormation.ActiveCampaign.EventDispatcher.SeatSwapped += SeatSwappedEvent;
				parentFormation.ActiveCampaign.EventDispatcher.DPSChanged += DPSChangedEvent;

				// Only real slots get the hero-available button. It is centered horizontally,
				// raised by three quarters of its height and starts transparent.
				if (isRealSlot)
				{
					heroAvailable.Init(new ConsoleButtonData(GamepadButton.LeftTrigger, "$ ", "Tiamat22", null, null));
					slotButtonsOver.addChild(heroAvailable);
					heroAvailable.X = -heroAvailable.Width / 2;
					heroAvailable.Y = -heroAvailable.Height * 3 / 4;
					heroAvailable.Alpha = 0;
				}

				dragClipOutline.Color.Value = Color.white;
				dragClipOutline.Passes.Value = 2;
				dragClipOutline.AlphaCutoff.Value = 0.5f;
				dragClip.AddLiveEffect(dragClipOutline);
			}
		}

		public bool IsDragging
		{
			get
			{
				return isDragging;
			}
		}

		protected int startMouseX;
		protected int startMouseY;

		private Drawable blockBenchIcon;

		private FormationSlot draggingOverSlot;

		public Drawable DragClip
		{
			get { return dragClip; }
		}

		/// <summary>
		/// True only when a hero is seated and not currently attacking; an empty slot is never
		/// attackable.
		/// </summary>
		public bool Attackable
		{
			get
			{
				if (hero != null && !hero.Attacking)
					return true;
				else
					return false;
			}
		}

		public enum FormationSlotSorting
		{
			Default,
			Top,
			Bottom
		}

		/// <summary>
		/// Shows this slot's ability arrows and starts fading them at once; does nothing on an
		/// empty slot.
		/// </summary>
		public void ShowFadeSlotArrow()
		{
			if (HasHero)
			{
				parentFormation.ShowFormationAbilityArrows(formationAbilityArrows);
				parentFormation.FadeFormationArrows();
			}
		}

		#region Size stuff for UI Drawables
		/// <summary>
		/// Records the press position and subscribes to pointer move and up. StopDragging is what
		/// removes these handlers again.
		/// </summary>
		public void MouseDown()
		{
			startMouseX = (int)MouseUpdater.MousePos.x;
			startMouseY = (int)MouseUpdater.MousePos.y;
			MouseUpdater.Instance.MouseMove += MouseMove;
			MouseUpdater.Instance.MouseUp += MouseUp;

			if (GameSettings.IsConsole)
			{
				parentFormation.GameController.GameScreen.UIController.BottomBar.HeroSelected(GetHero());
			}
		}

		/// <summary>
		/// Puts the drag clip on the dialog UI layer at the pointer and notifies OnDragging.
		/// </summary>
		public void DragInitiated()
		{
			Vector2 mouseLocation = MouseUpdater.MousePos;

			isDragging = true;

			dragClip.Alpha = 1;
			dragClip.MouseEnabled = false;
			dragClip.MouseChildren = false;

			DialogManager.Instance.GetUILayer().addChild(dragClip);
			SetDragClipPosition(mouseLocation);

			if (OnDragging != null)
				OnDragging(this, mouseLocation);
		}

		/// <summary>
		/// On mobile the clip is shifted by 30 on Y from the pointer.
		/// </summary>
		private void SetDragClipPosition(Vector2 mouseLocation)
		{
			if (UISettings.MobileFormation)
			{
				dragClip.X = mouseLocation.x;
				dragClip.Y = mouseLocation.y + 30;
			}
			else
			{
				dragClip.X = mouseLocation.x;
				dragClip.Y = mouseLocation.y;
			}
		}

		/// <summary>
		/// A drag starts only once the pointer is more than 15 pixels from the press point.
		/// Pressing at (100, 100) and moving to (110, 110) is about 14.1 and stays a click, while
		/// (112, 110) is about 15.6 and starts the drag. During a drag, every move recomputes the
		/// hover target, the bench warning icon and the circle scaling.
		/// </summary>
		protected void MouseMove(Vector2 mousePos)
		{
			Vector2 mouseLocation = MouseUpdater.MousePos;
			Vector2 mouseDown = new Vector2((float)startMouseX, (float)startMouseY);

			if (!isDragging)
			{
				if ((mouseLocation - mouseDown).magnitude > 15)
				{
					DragInitiated();
				}
			}

			if (isDragging)
			{
				SetDragClipPosition(mouseLocation);

				// restore old slot
				FormationSlot lastOverSlot = draggingOverSlot;
				draggingOverSlot = null;

				// The hover target is the closest unlocked slot the formation accepts for this
				// hero; otherwise it stays null.
				FormationSlot closestSlot = parentFormation.GetClosestSlot(mousePos, new Vector2(), true);
				if (closestSlot != null && !closestSlot.Locked && parentFormation.IsEndDragAllowed(closestSlot, hero))
				{
					draggingOverSlot = closestSlot;
				}

				bool showBenchedIcon = true;

				// if we are trying to bench a hero and we have no locked spots, turn on a bench warning icon
				if (MouseUpdater.MousePos.y > GameSettings.ScreenHeight - UISettings.BottomBarHeight
					&& HasHero && !hero.Benched && !parentFormation.CheckMatchingTags(this, null))
				{
					showBenchedIcon = false;
				}

				if (showBenchedIcon)
				{
					if (blockBenchIcon != null && blockBenchIcon.HasParent)
						blockBenchIcon.RemoveFromParent();
				}
				else
				{
					// Created once, reused afterwards, and hung 60 units above the drag clip's
					// origin.
					if (blockBenchIcon == null)
						blockBenchIcon = new Drawable("AdventureIncompleteX");

					if (!blockBenchIcon.HasParent)
					{
						dragClip.addChild(blockBenchIcon);
						blockBenchIcon.Y = -60;
					}
				}

				// Circles are rescaled only when the hover target changes: the old target shrinks
				// back and the new one grows.
				if (draggingOverSlot != lastOverSlot)
				{
					if (lastOverSlot != null)
						lastOverSlot.DraggedOff();
					if (draggingOverSlot != null)
						draggingOverSlot.DraggedOver();
				}
			}
		}

		/// <summary>
		/// The formation handles the release before the drag state is torn down.
		/// </summary>
		protected void MouseUp(Vector2 mousePos)
		{
			parentFormation.MouseUp(this);

			StopDragging(true);

			// we didn't make it to dragging, just treat it as a mouse click
			if (!isDragging)
				parentFormation.StartFingerAfterFailedDrag();
		}

		/// <summary>
		/// Shared ending for drags. It unhooks the pointer handlers, removes the bench icon, resets
		/// the hovered slot's circle and updates the tint. Only when a drag is active does it also
		/// report OnDragged with completeDrag and take the drag clip off stage.
		/// </summary>
		private void StopDragging(bool completeDrag)
		{
			Vector2 mouseLocation = MouseUpdater.MousePos;

			MouseUpdater.Instance.MouseUp -= MouseUp;
			MouseUpdater.Instance.MouseMove -= MouseMove;

			if (blockBenchIcon != null)
				blockBenchIcon.RemoveFromParent();

			if (isDragging)
			{
				isDragging = false;

				if (OnDragged != null)
					OnDragged(this, mouseLocation, completeDrag);

				dragClip.RemoveFromParent();
			}

			if (draggingOverSlot != null)
				draggingOverSlot.DraggedOff();
			draggingOverSlot = null;

			parentFormation.UpdateSlotTintCutout(this);
		}

		/// <summary>
		/// Leaves an empty slot untouched.
		/// </summary>
		public void RemoveHero(bool bench)
		{
			if (hero != null)
			{
				HeroRemovedFromSlot(hero, bench);
			}
		}

		/// <summary>
		/// Both heroes are read before removal, because RemoveHero clears the hero field. Removing
		/// with bench false first means the RemoveHero(true) inside Init finds an empty slot and
		/// benches nobody. Swapping with itself returns false; if the other slot is empty, this
		/// slot ends up empty.
		/// </summary>
		public bool SwapIn(FormationSlot formationSlot)
		{
			if (formationSlot == this)
				return false;

			Hero otherHero = formationSlot.hero;
			Hero thisHero = hero;

			RemoveHero(false);
			formationSlot.RemoveHero(false);

			formationSlot.Init(thisHero);
			Init(otherHero);

			parentFormation.ActiveCampaign.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default, false);

			return true;
		}

		private FormationSlotRunHandler runHandler;

		bool selected;

		/// <summary>
		/// Plays the run transition after stopping the hero and companion animations. Off console,
		/// the hero UI layers are taken off stage until ShowHeroUIDisplays adds them again.
		/// </summary>
		public void RunHero(FormationSlotRunHandler.TransitionDirection dir, Action callback)
		{
			// Stop hero from being to active (hard to see where they land otherwise)
			MouseExit();

			heroGraphic.Stop();
			if (companionGraphic.HasGraphic)
				companionGraphic.Stop();

			if (runHandler == null)
				runHandler = new FormationSlotRunHandler(this);
			runHandler.Start(dir, callback);

			if (!GameSettings.IsConsole)
			{
				heroUIOverlay.OverLayer.RemoveFromParent();
				heroUIOverlay.UnderLayer.RemoveFromParent();
			}
		}

		/// <summary>
		/// Hides effect bubbles during an area transition; AreaTransitionDone shows them again only
		/// if a hero is seated.
		/// </summary>
		public void StartingAreaTransition()
		{
			effectBubblesVisible = false;
			UpdateClipsVisibility();

			if (GameSettings.IsConsole)
			{
				HideUpgradeEffect();
				HideHeroAvailableEffect();
				selectUnder.Alpha = 0;
			}
		}

		public void AreaTransitionDone()
		{
			effectBubblesVisible = HasHero;
			UpdateClipsVisibility();

			if (GameSettings.IsConsole)
			{
				selectUnder.Alpha = 1;
			}
		}

		public void AreaActivated()
		{
			heroGraphic.SetNormalGraphicState();
		}

		public void UpdateDPSText()
		{
			heroUIOverlay.UpdateDPS();
		}

		public void UpdateHeroUpgradeGlow(double gold)
		{
			heroUIOverlay.UpdateHeroUpgradeGlow(gold);
		}

		/// <summary>
		/// Pausing the game also pauses an active run transition, and resuming resumes it; a
		/// background pause only resets poses.
		/// </summary>
		private void GamePaused()
		{
			heroGraphic.PauseAnimation();
			if (companionGraphic.HasGraphic)
				companionGraphic.PauseAnimation();

			if (runHandler != null && runHandler.Active)
				runHandler.Pause();
		}

		private void GameResumed()
		{
			RestoreAnimation();

			if (runHandler != null && runHandler.Active)
				runHandler.Resume();
		}

		private void BackgroundResumed()
		{
			RestoreAnimation();
		}

		private void BackgroundPaused()
		{
			heroGraphic.SetNormalGraphicState();
			if (companionGraphic != null)
				companionGraphic.SetNormalGraphicState();
		}
		#endregion

		#region Effect Bubbles

		/// <summary>
		/// Handlers already held are ignored, so each handler is counted once.
		/// </summary>
		public void AddFormationAbilityEffect(EffectKeyHandler effect)
		{
			if (!formationAbilityEffects.Contains(effect))
			{
				formationAbilityEffects.Add(effect);
				TryAddEffectToBubble(effect);
			}
		}

		/// <summary>
		/// An escort hero only shows effects whose parent effect it owns. An empty slot shows
		/// nothing but keeps the handler in formationAbilityEffects, so HeroAddedToSlot can show it
		/// for the next hero.
		/// </summary>
		private void TryAddEffectToBubble(EffectKeyHandler effect)
		{
			bool show = HasHero;
			if (HasHero && hero.IsEscort)
			{
				show = (effect.Parent.Owner == hero);
			}
			if (show)
			{
				FormationSlotEffectIndicator bubble = GetBubble(effect.Parent);
				bubble.AddFormationAbilityEffect(effect);
			}
		}

		/// <summary>
		/// Marks the bubble for this source as backed by the hero's incoming abilities. An escort
		/// accepts only sources it owns, so a null source then shows nothing.
		/// </summary>
		public void AddEffectBubble(Effect source)
		{
			bool show = HasHero;
			if (HasHero && hero.IsEscort)
			{
				show = false;
				if (source != null)
				{
					Effect effect = (Effect)source;
					show = (effect.Owner == hero);
				}
			}
			if (show)
			{
				FormationSlotEffectIndicator bubble = GetBubble(source);
				bubble.HeroStillHasEffects = true;
			}
		}

		/// <summary>
		/// Clears that mark and frees the bubble if nothing else keeps it.
		/// </summary>
		public void RemoveEffectBubble(Effect source)
		{
			FormationSlotEffectIndicator bubble = GetBubble(source, false);
			if (bubble != null)
			{
				bubble.HeroStillHasEffects = false;
				CheckBubbleHasEffects(bubble);
			}
		}

		/// <summary>
		/// Looks up or creates the bubble for a source. Every new bubble is stored in
		/// bubblesBySource. For an escort hero it is shown in the stack only when the effect
		/// definition has exactly one key parameter whose target is absent or self.
		/// </summary>
		private FormationSlotEffectIndicator GetBubble(Effect source, bool createIfNotFound = true)
		{
			if (bubblesBySource.ContainsKey(source))
			{
				return bubblesBySource[source];
			}

			if (!createIfNotFound)
				return null;

			FormationSlotEffectIndicator bubble = bubblePool.GetNextObject(parentFormation.GameController);
			bubble.Init(this, source);

			bool showInBubbles = true;
			//For escort we only want one of the effect key bubbles
			if (HasHero && GetHero().IsEscort)
			{
				showInBubbles = false;
				EffectDef effDef = source.Def;
				if (effDef.EffectKeyParams.Count == 1)
				{
					if (effDef.EffectKeyParams[0].Target == null || effDef.EffectKeyParams[0].Target.IsSelf)
					{
						showInBubbles = true;
					}
				}
			}

			if (showInBubbles)
				bubbleStack.AddBubble(bubble);

			bubblesBySource.Add(source, bubble);
			return bubble;
		}

		public void RemoveFormationAbilityEffectBubble(EffectKeyHandler effect)
		{
			if (formationAbilityEffects.Contains(effect))
			{
				formationAbilityEffects.Remove(effect);
				RemoveEffectForBubble(effect);
			}
		}
		private void RemoveEffectForBubble(EffectKeyHandler effect)
		{
			FormationSlotEffectIndicator bubble = GetBubble(effect.Parent, false);
			if (bubble != null)
			{
				bubble.RemoveFormationAbilityEffect(effect);
				CheckBubbleHasEffects(bubble);
			}
		}

		/// <summary>
		/// A bubble with no effects left is released only if the hero no longer lists its owner as
		/// an incoming source. A released bubble leaves the stack and the lookup, is cleared and
		/// goes back to the shared pool.
		/// </summary>
		private void CheckBubbleHasEffects(FormationSlotEffectIndicator bubble)
		{
			if (!bubble.HasEffects)
			{
				if (!HasHero || !hero.IncomingFormationAbilities.HasSource(bubble.Owner))
				{
					bubbleStack.RemoveBubble(bubble);
					bubblesBySource.Remove(bubble.Owner);
					bubble.Clear();
					bubblePool.ReturnObject(bubble);
				}
			}
		}
		#endregion

		#region Clip management

		public EffectKeyCollection EffectKeys
		{
			get
			{
				return effects;
			}
		}

		public EffectKeyCollection GetEffectCollectionLeaf()
		{
			return CrusadersObjects.IfThisOr<Hero, EffectKeyCollection>(this, hero => hero.EffectKeys, effects);
		}

		#region Overlays

		/// <summary>
		/// Linear scan that returns the first overlay whose source uses this GraphicDef, or null.
		/// </summary>
		public Drawable GetDrawableForOverlayDef(GraphicDef graphicDef)
		{
			foreach (var source in overlayGraphics.Keys)
			{
				if (source.GraphicDef == graphicDef)
				{
					return overlayGraphics[source].Overlay;
				}
			}
			return null;
		}

		/// <summary>
		/// The Hero flag takes priority over the Slot flag. An overlay with neither flag or with no
		/// Def is not shown and returns null. With SequenceFromCount, a Count of 3 selects sequence
		/// 2, and a Count of 0 gives -1, which is later clamped to 0.
		/// </summary>
		public Drawable AddHeroOverlayGraphic(Hero.OverlayGraphic overlay)
		{
			if (overlay.Def != null)
			{
				int? seq = (overlay.SequenceFromCount ? overlay.Count - 1 : (int?)null);
				bool show = false;
				SlotOverlayLocation location = SlotOverlayLocation.Hero;
				if ((overlay.ShowFlags & Hero.OverlayShowFlags.Hero) > 0)
				{
					show = true;
					location = SlotOverlayLocation.Hero;
				}
				else if ((overlay.ShowFlags  & Hero.OverlayShowFlags.Slot) > 0)
				{
					show = true;
					location = SlotOverlayLocation.Slot;
				}

				if (show)
				{
					return AddOverlayGraphicInternal(new OverlaySource(overlay), location, false, null, overlay.OffsetX, overlay.OffsetY, overlay.SortBottom, seq, overlay.Frame, overlay.SortOffset);
				}
			}
			return null;
		}

		public Drawable AddOverlayGraphic(GraphicDef def, double offsetX = 0, double offsetY = 0)
		{
			return AddOverlayGraphic(new OverlaySource(def), offsetX, offsetY);
		}

		/// <summary>
		/// Slot overlays go into slotExtrasOver at the given offset.
		/// </summary>
		public Drawable AddOverlayGraphic(OverlaySource src, double offsetX = 0, double offsetY = 0)
		{
			return AddOverlayGraphicInternal(src, SlotOverlayLocation.Slot, false, null, offsetX, offsetY);
		}

		public Drawable AddOverlayGraphicRemoveAtEnd(GraphicDef def, Action<Drawable> doneCallback = null)
		{
			return AddOverlayGraphicRemoveAtEnd(new OverlaySource(def), doneCallback);
		}

		/// <summary>
		/// The overlay removes itself when its animation ends.
		/// </summary>
		public Drawable AddOverlayGraphicRemoveAtEnd(OverlaySource src, Action<Drawable> doneCallback = null)
		{
			return AddOverlayGraphicInternal(src, SlotOverlayLocation.Slot, true, doneCallback);
		}

		/// <summary>
		/// The first add for a source takes a drawable from the shared pool, resets its tint, alpha
		/// and mouse flags, starts it and parents it by location. Later adds reuse that drawable
		/// and only raise the count. Position, Z, sequence and frame are reapplied on every call,
		/// so the latest caller's values win.
		/// </summary>
		private Drawable AddOverlayGraphicInternal(OverlaySource src, SlotOverlayLocation location, bool removeAtEnd, Action<Drawable> doneCallback, double offsetX = 0, double offsetY = 0, bool sortBottom = false, int? sequence = null, int? frame = null, double sortOffset = 0)
		{
			Drawable overlayGraphic = null;

			SlotOverlayInfo overlayInfo;
			if (!overlayGraphics.ContainsKey(src))
			{
				overlayGraphic = overlayPool.GetNextObject();
				overlayGraphic.SetGraphicDef(src.GraphicDef);
				overlayGraphic.Tint = Color.white;
				overlayGraphic.Alpha = 1;
				overlayGraphic.MouseEnabled = false;
				overlayGraphic.MouseChildren = false;
				overlayGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);

				if (location == SlotOverlayLocation.Hero)
				{
					if (sortBottom)
						heroExtrasUnder.addChild(overlayGraphic);
					else
						heroExtrasOver.addChild(overlayGraphic);
				}

				if (location == SlotOverlayLocation.Slot)
					slotExtrasOver.addChild(overlayGraphic);

				overlayInfo = new SlotOverlayInfo() { Count = 0, Overlay = overlayGraphic, Location = location };
				overlayGraphics[src] = overlayInfo;
			}
			else
			{
				overlayInfo = overlayGraphics[src];
				overlayGraphic = overlayInfo.Overlay;
			}

			overlayGraphic.X = (float)offsetX;
			overlayGraphic.Y = (float)offsetY;
			// Z is offsetY plus sortOffset, so offsetY 10 with sortOffset -20 gives -10. A nonzero
			// sortOffset re-sorts the parent's children by ascending Z.
			overlayGraphic.Z = (float)(offsetY + sortOffset);

			if (sortOffset != 0)
			{
				overlayGraphic.Parent.SortChildren((a, b) => {
					return Math.Sign(a.Z - b.Z);
				});
			}

			overlayInfo.Count++;

			if (sequence.HasValue)
			{
				overlayGraphic.SetSequence(Math.Max(0, sequence.Value), 0, false);
			}

			if (frame.HasValue)
			{
				// Clamped to the graphic's frames: frame 9 on a 5-frame graphic stops on frame 4,
				// and -2 stops on frame 0.
				overlayGraphic.gotoAndStop(Math.Max(0, Math.Min(overlayGraphic.TotalFrames-1, frame.Value)));
			}

			if (doneCallback != null)
				overlayGraphic.AnimationCompleted += doneCallback;

			// The StopAtEnd check keeps OverlayDone from being subscribed twice when the same
			// source is added again.
			if (removeAtEnd && !overlayGraphic.StopAtEnd)
			{
				overlayGraphic.StopAtEnd = true;
				overlayGraphic.AnimationCompleted += OverlayDone;
			}

			return overlayGraphic;
		}

		private void OverlayDone(Drawable overlay)
		{
			RemoveOverlayGraphic(overlay.Graphic);
		}

		/// <summary>
		/// Returns the updated drawable. It returns null when the overlay is not shown, or when it
		/// has neither a count-driven sequence nor a fixed frame.
		/// </summary>
		public Drawable UpdateOverlayGraphicFrame(Hero.OverlayGraphic overlay)
		{
			var src = new OverlaySource(overlay);
			if (overlay != null && overlayGraphics.ContainsKey(src))
			{
				if (overlay.SequenceFromCount)
				{
					overlayGraphics[src].Overlay.SetSequence(Math.Max(0, overlay.Count - 1), 0, false);
					return overlayGraphics[src].Overlay;
				}
				else if (overlay.Frame.HasValue)
				{
					overlayGraphics[src].Overlay.gotoAndStop(Math.Max(0, Math.Min(overlayGraphics[src].Overlay.TotalFrames - 1, overlay.Frame.Value)));
					return overlayGraphics[src].Overlay;
				}
			}
			return null;
		}

		/// <summary>
		/// Removes only overlays whose flags include Hero, or include Slot and have a Def; all
		/// others return null.
		/// </summary>
		public Drawable RemoveHeroOverlayGraphic(Hero.OverlayGraphic overlay)
		{
			if ((overlay.ShowFlags & Hero.OverlayShowFlags.Hero) > 0
				|| ((overlay.ShowFlags & Hero.OverlayShowFlags.Slot) > 0 && overlay.Def != null))
			{
				return RemoveOverlayGraphic(new OverlaySource(overlay));
			}
			return null;
		}

		/// <summary>
		/// Finds the first source with this GraphicDef and removes one reference from it.
		/// </summary>
		public Drawable RemoveOverlayGraphic(GraphicDef def, bool forceRemoveAll = false)
		{
			OverlaySource? overlaySource = null;
			

			foreach (var source in overlayGraphics.Keys)
			{
				if (source.GraphicDef == def)
				{
					overlaySource = source;
					break;
				}
			}

			if (overlaySource != null)
			{
				return RemoveOverlayGraphic(overlaySource.Value);
			}

			return null;
		}

		/// <summary>
		/// Lowers the reference count by one, or sets it to zero with forceRemoveAll. At zero the
		/// drawable is stopped, detached, cleared and returned to the shared pool. The drawable is
		/// returned in both cases, and null when the source is unknown.
		/// </summary>
		public Drawable RemoveOverlayGraphic(OverlaySource src, bool forceRemoveAll = false)
		{
			if (overlayGraphics.ContainsKey(src))
			{
				SlotOverlayInfo overlayInfo = overlayGraphics[src];
				Drawable overlayGraphic = overlayInfo.Overlay;

				if (forceRemoveAll)
				{
					overlayInfo.Count = 0;
				}
				else
				{
					overlayInfo.Count--;
				}

				if (overlayInfo.Count == 0)
				{
					overlayGraphic.stop();
					overlayGraphic.RemoveFromParent();
					overlayGraphic.ClearSprite();
					overlayGraphics.Remove(src);
					overlayPool.ReturnObject(overlayGraphic);
				}
				return overlayGraphic;
			}

			return null;
		}

		/// <summary>
		/// Only effect keys that set always_show_effect_graphic to true and name an
		/// active_graphic_id get a permanent slot overlay. The remove handler uses the same test,
		/// so each add is paired with a remove.
		/// </summary>
		protected void CheckAddPermanentEffectOverlay(EffectKeyCollection collection, EffectKey effectKey)
		{
			if (effectKey.Data.ContainsKey("active_graphic_id") && effectKey.Data.ContainsKey("always_show_effect_graphic") && SafeRead.Bool(effectKey.Data, "always_show_effect_graphic"))
			{
				int activeGraphicID = SafeRead.Int(effectKey.Data, "active_graphic_id");
				GraphicDef activeGraphic = GraphicFactory.Instance.GetGraphicDefByID(activeGraphicID);

				AddOverlayGraphic(new OverlaySource(activeGraphic));
			}
		}

		protected void CheckRemovePermanentEffectOverlay(EffectKeyCollection collection, EffectKey effectKey)
		{
			if (effectKey.Data.ContainsKey("active_graphic_id") && effectKey.Data.ContainsKey("always_show_effect_graphic") && SafeRead.Bool(effectKey.Data, "always_show_effect_graphic"))
			{
				int activeGraphicID = SafeRead.Int(effectKey.Data, "active_graphic_id");
				GraphicDef activeGraphic = GraphicFactory.Instance.GetGraphicDefByID(activeGraphicID);

				RemoveOverlayGraphic(activeGraphic);
			}
		}

		#endregion
		#endregion

		#region ArrowEndpoints
		/// <summary>
		/// While dragging, arrows start from the slot under the pointer, which is null when no
		/// valid slot is hovered.
		/// </summary>
		public FormationSlot GetArrowsBaseSlot()
		{
			if (isDragging)
				return draggingOverSlot;
			else
				return this;
		}

		// IArrowEndpoint
		FormationSlot IArrowEndpoint.GetAsSlot()
		{
			return this;
		}

		public Vector2 GetHeroGlobalPosition()
		{
			return (Vector2)heroGraphic.HeroGraphic.LocalToGlobal(new VectorD(0, 0));
		}

		/// <summary>
		/// While dragging, arrows leave from the drag clip; otherwise from the base position nudged
		/// by (-2, 0.2) in layer space.
		/// </summary>
		public VectorD GetSourceLocationGlobal()
		{
			if (isDragging)
			{
				return dragClip.LocalToGlobal(new VectorD(0, 0));
			}
			else
			{
				return layer.LocalToGlobal((VectorD)(slotBasePosition + new Vector2(-2, 0.2f)));
			}
		}

		public VectorD GetTargetLocationGlobal()
		{
			return layer.LocalToGlobal((VectorD)slotBasePosition);
		}
		#endregion

		/// <summary>
		/// Plays a clip once and forgets it: the clip comes from the slot's pool, plays once and
		/// goes back to the pool when done. followsHero picks heroExtrasOver, which Update moves
		/// with the hero graphic, instead of slotExtrasOver.
		/// </summary>
		public void PlayOneTimeClip(int graphic_id, int x, int y, bool followsHero)
		{
			Drawable clip = clipPool.GetNextObject();
			clip.LoadFromGraphicID(graphic_id, -1, -1);
			clip.X = x;
			clip.Y = y;

			if (followsHero)
				heroExtrasOver.addChild(clip);
			else
				slotExtrasOver.addChild(clip);

			clip.gotoAndPlay(0);
			clip.StopAtEnd = true;
			clip.AnimationCompleted = (d) =>
			{
				clipPool.ReturnObject(clip);
				clip.RemoveFromParent();
			};
		}

		public void ShowHero()
		{
			heroShown = true;
			UpdateClipsVisibility();
		}

		public void HideHero()
		{
			heroShown = false;
			UpdateClipsVisibility();
		}

		/// <summary>
		/// With fade, the tween runs from the current alpha to 1 over (1 - alpha) x 0.25 seconds,
		/// so alpha 0.4 fades in over 0.15 seconds. A faded show while the UI is already shown
		/// starts nothing. Without fade, any tween is stopped and alpha jumps to 1.
		/// </summary>
		public void ShowUI(bool fade)
		{
			if (fade && !uiShown)
			{
				uiFadeTween.Init(UpdateHeroUIAlpha, SimpleTween.EaseLinear, heroUIOverlay.OverLayer.Alpha, 1, (1 - heroUIOverlay.OverLayer.Alpha) * FormationSlot.painSoundMinTime, false);
			}

			if (!fade)
			{
				uiFadeTween.Stop();
				UpdateHeroUIAlpha(1);
			}

			uiShown = true;
		}

		/// <summary>
		/// Mirror of ShowUI: a fade out from alpha 1 takes 0.25 seconds, and from 0.6 it takes 0.15
		/// seconds.
		/// </summary>
		public void HideUI(bool fade)
		{
			if (fade && uiShown)
			{
				uiFadeTween.Init(UpdateHeroUIAlpha, SimpleTween.EaseLinear, heroUIOverlay.OverLayer.Alpha, 0, heroUIOverlay.OverLayer.Alpha * FormationSlot.painSoundMinTime, false);
			}

			if (!fade)
			{
				uiFadeTween.Stop();
				UpdateHeroUIAlpha(0);
			}

			uiShown = false;
		}

		private void UpdateHeroUIAlpha(float val)
		{
			heroUIOverlay.OverLayer.Alpha = val;
			heroUIOverlay.UnderLayer.Alpha = val;
		}


		/// <summary>
		/// The one place that turns heroShown, formationCircleShown and effectBubblesVisible into
		/// Visible flags. Bubbles and the hero UI need a living hero, so a dead or missing hero
		/// hides them whatever the other flags say.
		/// </summary>
		private void UpdateClipsVisibility()
		{
			UpdateCharacterHeroShown(heroGraphic);
			UpdateCharacterHeroShown(companionGraphic);

			slotExtrasOver.Visible = heroShown;
			slotExtrasUnder.Visible = heroShown;
			heroExtrasOver.Visible = heroShown;
			heroExtrasUnder.Visible = heroShown;
			formationCircle.Visible = heroShown && formationCircleShown;
			bubbleStack.Visible = heroShown && effectBubblesVisible && hero != null && hero.Alive;

			heroUIOverlay.OverLayer.Visible = (hero != null && hero.Alive);
			heroUIOverlay.UnderLayer.Visible = (hero != null && hero.Alive);
		}

		/// <summary>
		/// A character is visible only when the slot shows heroes and the character itself reports
		/// it should be visible.
		/// </summary>
		public void UpdateCharacterHeroShown(FormationCharacter characterGraphic)
		{
			characterGraphic.Visible = heroShown && characterGraphic.ShouldBeVisible;
		}

		#region Slots and Clips
		/// <summary>
		/// Places every registered clip at pos plus its offset and recomputes its Z;
		/// slotBasePosition is left unchanged.
		/// </summary>
		public void MoveSlot(Vector2 pos)
		{
			slotPosition = pos;

			foreach (var clip in allClips.Keys)
			{
				var clipInfo = allClips[clip];
				clip.X = pos.x + clipInfo.Offset.x;
				clip.Y = pos.y + clipInfo.Offset.y;
				clip.Z = CalculateClipZ(clip, pos.y);
			}
		}

		/// <summary>
		/// Renames each clip and attaches or detaches it by its DefaultState. For example,
		/// HeroUIOver is named HeroUIOver_ plus the hero definition's Name while a hero is seated,
		/// and HeroUIOver when the slot is empty.
		/// </summary>
		public void UpdateFormationSlotClips()
		{
			foreach (var clip in allClips.Keys)
			{
				var clipInfo = allClips[clip];
				if (clipInfo.BaseClipName != null)
				{
					clip.SetGameObjectName(clipInfo.BaseClipName + (HasHero ? "_" + GetHero().Def.Name : String.Empty));
				}
				if (clipInfo.DefaultState == FormationClipInfo.ClipState.AlwaysAdded)
				{
					AddClip(clip);
				}
				else
				{
					// either we don't have a hero or our clip state says to remove
					if (HasHero && clipInfo.DefaultState == FormationClipInfo.ClipState.AddedWithHero)
					{
						AddClip(clip);
					}
					else
					{
						clip.RemoveFromParent();
					}
				}
			}
		}

		/// <summary>
		/// Attaching always re-places the clip at the current slotPosition.
		/// </summary>
		private void AddClip(Drawable clip)
		{
			layer.addChild(clip);
			UpdateClipPosition(clip, slotPosition);
		}

		private void UpdateClipPosition(Drawable clip, Vector2 basePos)
		{
			clip.X = basePos.x + allClips[clip].Offset.x;
			clip.Y = basePos.y + allClips[clip].Offset.y;

			clip.Z = CalculateClipZ(clip, basePos.y);
		}

		/// <summary>
		/// Detaches every registered clip without changing graphics or hero state.
		/// </summary>
		public void ClearDrawables()
		{

			foreach (var clip in allClips.Keys)
			{
				clip.RemoveFromParent();
			}
		}

		public Vector2 SlotBasePosition
		{
			get
			{
				return slotBasePosition;
			}
		}

		public Vector2 SlotPosition
		{
			get
			{
				return slotPosition;
			}

			set
			{
				MoveSlot(value);
			}
		}

		/// <summary>
		/// After moving, each character clip's resulting position and Z are stored as its defaults.
		/// </summary>
		public void SetBasePosition(float x, float y)
		{
			this.slotBasePosition = new Vector2(x, y);
			MoveSlot(slotBasePosition);

			// update the default position for all character clips
			foreach (var clip in allClips.Keys)
			{
				FormationCharacter character = clip as FormationCharacter;
				if (character != null)
				{
					character.DefaultDepth = character.Z;
					character.DefaultPosition = new Vector2(character.X, character.Y);
				}
			}
		}

		/// <summary>
		/// An unregistered clip gets a zero offset.
		/// </summary>
		public Vector2 GetClipOffset(Drawable clip)
		{
			if (!allClips.ContainsKey(clip))
				return new Vector2();
			return allClips[clip].Offset;
		}

		/// <summary>
		/// An unregistered clip just uses baseY. The Above and Below bands ignore the slot's Sort,
		/// while the Hero band shifts by 9999 for Top or Bottom. With baseY 200, the blocked
		/// graphic gets 99999 + 200 + 1 = 100200 and the formation circle gets -99999 + 200 - 1 =
		/// -99800. The hero UI over layer gets 203, or 10202 with Top sort.
		/// </summary>
		public float CalculateClipZ(Drawable clip, float baseY)
		{
			if (!allClips.ContainsKey(clip))
				return baseY;

			var clipInfo = allClips[clip];

			var yoffset = baseY;

			switch (slotSort)
			{
				case FormationSlotSorting.Bottom:
					yoffset -= 9999;
					break;
				case FormationSlotSorting.Top:
					yoffset += 9999;
					break;
			}

			switch (clipInfo.Sort)
			{
				case FormationClipInfo.SortMode.Above:
					return 99999 + baseY + clipInfo.DepthOffset;
				case FormationClipInfo.SortMode.Hero:
					return yoffset + clipInfo.DepthOffset;
				case FormationClipInfo.SortMode.Below:
					return -99999 + baseY + clipInfo.DepthOffset;
			}

			return baseY;
		}

		/// <summary>
		/// Hovering a seated hero dims every other slot's hero to 0.5 alpha and, if the hero is
		/// alive, shows its ability arrows. Nothing happens while dragging or during a formation
		/// transition.
		/// </summary>
		public void MouseEnter()
		{
			mouseOver = true;

			if (HasHero && !parentFormation.IsDragging && !parentFormation.InTransition)
			{
				foreach (var slot in parentFormation.Slots)
				{
					slot.SetHeroAlpha(slot == this ? 1 : 0.5f);
				}

				if (hero.Alive)
				{
					parentFormation.ShowFormationAbilityArrows(formationAbilityArrows);
				}
			}
		}

		/// <summary>
		/// The mouseOver guard makes repeated exits return early. An exit restores alpha on all
		/// slots, clears the arrows and, with the HideFormationCircles option, fades the hero UI
		/// out.
		/// </summary>
		public void MouseExit()
		{
			if (!mouseOver)
				return;

			mouseOver = false;

			if (HasHero)
			{
				if (!parentFormation.IsDragging)
				{
					foreach (var slot in parentFormation.Slots)
					{
						slot.SetHeroAlpha();
					}
				}

				parentFormation.ClearFormationArrows(formationAbilityArrows);

				if (User.UserOptions.HideFormationCircles)
					HideUI(true);
			}
		}

		/// <summary>
		/// Ignored while paused, and an escort does not raise the hero-clicked event. On mobile a
		/// click toggles arrows. If this slot's arrows are on screen they are hidden. Otherwise
		/// they are shown when the hero has active abilities and fade after 3 seconds.
		/// </summary>
		public void MouseClicked()
		{
			if (parentFormation.GameController.Paused)
				return;

			if (HasHero)
			{
				if (!hero.IsEscort)
				{
					parentFormation.ActiveCampaign.EventDispatcher.FireFormationHeroClicked(hero);
				}

				if (UISettings.MobileFormation)
				{
					if (parentFormation.ArrowGenerator == formationAbilityArrows)
					{
						hideToggledArrowsTimer.Stop();
						parentFormation.ClearFormationArrows(formationAbilityArrows);
					}
						else if (!parentFormation.IsDragging && hero.ActiveFormationAbilities.Count() > 0)
					{
						parentFormation.ShowFormationAbilityArrows(formationAbilityArrows);
						hideToggledArrowsTimer.Stop();
						hideToggledArrowsTimer.Start(3, HideToggledArrows);
					}
				}
			}
		}

		/// <summary>
		/// Fades only if this slot's arrows are still the ones on screen.
		/// </summary>
		private void HideToggledArrows()
		{
			hideToggledArrowsTimer.Stop();
			if (parentFormation.ArrowGenerator == formationAbilityArrows)
			{
				parentFormation.FadeFormationArrows();
			}
		}

		#endregion

		#region Formation circle
		public void ForceShowFormationCircle()
		{
			formationCircleShown = true;
			UpdateClipsVisibility();
		}

		/// <summary>
		/// The circle is shown only when requested and when the formation would accept the dragged
		/// hero here. While the sticky flag is set, a hide request returns early; a request with
		/// stickUntilDraggedInto turns the flag on.
		/// </summary>
		public void ShowFormationCircle(bool show, Hero forDraggedHero, bool stickUntilDraggedInto = false)
		{
			if (!show)
			{
				if (stickFormationCircleUntilDraggedInto)
					return;
			}

			if (stickUntilDraggedInto)
			{
				stickFormationCircleUntilDraggedInto = true;
			}

			formationCircleShown = show && parentFormation.IsEndDragAllowed(this, forDraggedHero);
			UpdateClipsVisibility();
		}
		#endregion
		
		#region Blocked graphic stuff

		/// <summary>
		/// Attaching goes through AddClip, so the graphic lands at the current slot position with
		/// its Above-band depth.
		/// </summary>
		public void ShowBlockedGraphic(bool show)
		{
			if (show)
			{
				AddClip(blockedGraphic);
			}
			else
			{
				blockedGraphic.RemoveFromParent();
			}
		}
		#endregion

		#region IFormationSlot
		/// <summary>
		/// An InvincibleEscort hero is never targetable.
		/// </summary>
		public bool ContainsTargetableHero
		{
			get
			{
				return HasHero && hero.Alive && hero.Type != Hero.HeroType.InvincibleEscort;
			}
		}

		public bool HasHero
		{
			get
			{
				return hero != null;
			}
		}

		public HeroDef HeroDef
		{
			get
			{
				return hero == null ? null : hero.Def;
			}
		}

		public FormationSlotDef SlotDef
		{
			get
			{
				return this.slotDef;
			}
		}

		public int Column
		{
			get
			{
				return slotDef.Column;
			}
		}

		public bool Open
		{
			get
			{
				return hero == null;
			}
		}

		/// <summary>
		/// Binds the slot definition and rebuilds the effects granted by the rules. When the
		/// current rules list this SlotID, one effect of the configured formation ability is
		/// created with this slot as its source; it is applied later to whichever hero is placed
		/// here.
		/// </summary>
		public void InitFormation(FormationSlotDef slotDef)
		{
			this.slotDef = slotDef;
			this.SlotID = slotDef.SlotID;

			additionalEffects.Clear();

			GameRules rules = parentFormation.GameController.ActiveCampaignData.CurrentRules;
			if (rules.AddedSlotFormationAbilities != null && rules.AddedSlotFormationAbilities.SlotIDs.Contains(SlotID))
			{
				EffectDef addedFormationAbility = CrusadersGameDataSet.Instance.GetEffectDefByID(rules.AddedSlotFormationAbilities.FormationAbilityID);
				Effect addedEffect = new Effect(parentFormation.GameController, parentFormation.GameController.ActiveCampaignData, addedFormationAbility, this);
				additionalEffects.Add(addedEffect);
			}
		}

		/// <summary>
		/// Slots created with isRealSlot false skip all of this. A real slot links the hero's
		/// effect keys under the slot collection, applies rule effects with the hero as owner, and
		/// subscribes to health and overlay events. It also rebuilds bubbles from the formation
		/// ability handlers and the hero's incoming sources, and mirrors the hero's existing
		/// overlays.
		/// </summary>
		public void HeroAddedToSlot(Hero hero)
		{
			if (isRealSlot)
			{
				if (SetSlotIdOnInsert)
					hero.SlotUpdated(this);

				// Seeds the alive state that HealthChanged compares against.
				this.heroAlive = hero.Alive;

				// inserts the hero directly into this slots effectkeycollection
				// parent. Used to track effects from non-hero sources
				hero.EffectKeys.Parent = EffectKeys;

				// apply any additional effect specified by gameChanges
				foreach (Effect effect in additionalEffects)
				{
					effect.Owner = hero;
					effect.CheckRequirementsAndApply();
				}

				hero.HealthChanged += HealthChanged;
				hero.TempHPChanged += TempHPChanged;

				// link the hero's incoming formation effects to the new
				// slot's "link" collection
				foreach (EffectKeyHandler effect in formationAbilityEffects)
				{
					TryAddEffectToBubble(effect);
				}

				foreach (Effect source in hero.IncomingFormationAbilities.Sources)
				{
					AddEffectBubble(source);
				}

				hero.IncomingFormationAbilities.OnSourceAdded += AddEffectBubble;
				hero.IncomingFormationAbilities.OnSourceRemoved += RemoveEffectBubble;

				foreach (Hero.OverlayGraphic overlay in hero.OverlayGraphics)
				{
					AddHeroOverlayGraphic(overlay);
				}
				hero.OnAddEffectOverlay += AddHeroOverlayGraphic;
				hero.OnRemoveEffectOverlay += RemoveHeroOverlayGraphic;
				hero.OnEffectOverlayChanged += UpdateOverlayGraphicFrame;
				hero.OnHeroGraphicChanged += SetHeroGraphic;

				parentFormation.ActiveCampaign.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default, false);

				// The console effect drawables are attached at Y 30 and start transparent; the
				// heal effect is centered and raised by half the hero's height.
				if (GameSettings.IsConsole)
				{
					slotExtrasOver.addChild(upgradeFront);
					slotExtrasUnder.addChild(upgradeBack);
					slotExtrasOver.addChild(levelUpFront);
					slotExtrasUnder.addChild(levelUpBack);

					upgradeFront.Y = 30;
					upgradeBack.Y = 30;
					levelUpFront.Y = 30;
					levelUpBack.Y = 30;

					upgradeFront.Alpha = 0;
					upgradeBack.Alpha = 0;
					levelUpFront.Alpha = 0;
					levelUpBack.Alpha = 0;

					heroExtrasOver.addChild(healEffect);
					healEffect.Alpha = 0;
					healEffect.X = -healEffect.Width / 2;
					healEffect.Y = -heroGraphic.Height / 2;

					heroExtrasOver.addChild(topDPSIcon);
					topDPSIcon.Alpha = 0;
					topDPSIcon.Y = -heroGraphic.Height;
					heroExtrasOver.removeChild(topDPSIcon);

					// The bar is set to the current health only when the hero is already hurt.
					consoleHealthBar.Init(null, hero.MaxHealth, null, null, 1);
					slotExtrasOver.addChild(consoleHealthBar);
					consoleHealthBar.X = -consoleHealthBar.BarWidth / 2;

					if (hero.Health < hero.MaxHealth)
						consoleHealthBar.SetHealth(hero.Health, false, true);

					parentFormation.ActiveCampaign.EventDispatcher.HeroLevelAmount += HeroLevelAmountEvent;
					parentFormation.ActiveCampaign.EventDispatcher.HeroLeveled += HeroLeveledEvent;
				}
			}
		}

		/// <summary>
		/// Unhooks the current hero but leaves rule effects and effect key parenting to
		/// HeroRemovedFromSlot. Any active drag is aborted, all bubbles go back to the pool and the
		/// hero's overlays are removed. If the hero is in the middle of an attack, that attack is
		/// ended.
		/// </summary>
		private void ClearHero()
		{	
			// Clar formation circle, (the last hover might give the position overlay on screen)
			formationCircleShown = false;

			this.heroAlive = false;

			// Stop pending toggle in mobile
			hideToggledArrowsTimer.Stop();
			StopDragging(false);

			// clear this slot
			if (hero != null)
			{
				heroUIOverlay.Init(null, 0);

				hero.HealthChanged -= HealthChanged;
				hero.TempHPChanged -= TempHPChanged;

				bubbleStack.Clear();
				foreach (FormationSlotEffectIndicator bubble in bubblesBySource.Values)
				{
					bubble.Clear();
					bubblePool.ReturnObject(bubble);
				}
				bubblesBySource.Clear();

				hero.IncomingFormationAbilities.OnSourceAdded -= AddEffectBubble;
				hero.IncomingFormationAbilities.OnSourceRemoved -= RemoveEffectBubble;

				hero.OnAddEffectOverlay -= AddHeroOverlayGraphic;
				hero.OnRemoveEffectOverlay -= RemoveHeroOverlayGraphic;
				foreach (Hero.OverlayGraphic overlay in hero.OverlayGraphics)
				{
					RemoveHeroOverlayGraphic(overlay);
				}

				if (hero.CurrentAttack != null)
				{
					hero.AttackDone(hero.CurrentAttack);
				}
			}

			hero = null;
			effectBubblesVisible = false;

			UpdateClipsVisibility();
		}

		/// <summary>
		/// The hero parameter stays usable after ClearHero clears the field, which is why the
		/// graphic-changed unsubscribe and the benching use it. Rule effects are unapplied and the
		/// hero's effect keys are moved back under the campaign collection before the hooks are
		/// cleared. On console, GetHero() already returns null here.
		/// </summary>
		public void HeroRemovedFromSlot(Hero hero, bool bench)
		{
			Sort = FormationSlotSorting.Default;

			if (isRealSlot)
			{
				foreach (Effect effect in additionalEffects)
				{
					effect.UnApply();
					effect.Owner = null;
				}

				hero.EffectKeys.Parent = parentFormation.ActiveCampaign.EffectKeys;

				ClearHero();

				parentFormation.ActiveCampaign.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default, false);

				hero.OnHeroGraphicChanged -= SetHeroGraphic;

				if (GameSettings.IsConsole)
				{
					parentFormation.GameController.GameScreen.UIController.BottomBar.HeroSelected(GetHero(), null);

					upgradeFront.stop();
					upgradeBack.stop();

					slotExtrasOver.removeChild(upgradeFront);
					slotExtrasUnder.removeChild(upgradeBack);
					slotExtrasOver.removeChild(levelUpFront);
					slotExtrasUnder.removeChild(levelUpBack);

					parentFormation.ActiveCampaign.EventDispatcher.HeroLevelAmount -= HeroLevelAmountEvent;
					parentFormation.ActiveCampaign.EventDispatcher.HeroLeveled -= HeroLeveledEvent;

					selectUnder.Alpha = 1;
				}
			}

			if (bench)
				hero.HeroBeingBenched();
		}

		/// <summary>
		/// Order matters: the previous hero is removed and benched first. Clips and graphics are
		/// then rebuilt for the new hero before HeroAddedToSlot hooks its events, and listeners are
		/// told last. Passing null empties the slot, and a non-null hero also ends a sticky
		/// formation circle.
		/// </summary>
		public void Init(Hero hero)
		{
			if (hero != null)
			{
				stickFormationCircleUntilDraggedInto = false;
			}
			Sort = FormationSlotSorting.Default;
			RemoveHero(true);
			this.hero = hero;

			// Bubbles stay hidden while the formation is in a transition.
			effectBubblesVisible = !parentFormation.InTransition;
			if (hero != null)
			{
				UpdateFormationSlotClips();
				SetGraphic();
				if (hero.Def.CompanionGraphicId.HasValue)
				{
					AddClip(companionGraphic);
					// The companion is visible unless the hero definition sets companion_visible
					// to false.
					companionGraphic.SetHeroGraphicByID(hero.Def.CompanionGraphicId.Value,
						!hero.Def.Properties.ContainsKey("companion_visible")
						|| SafeRead.Bool(hero.Def.Properties, "companion_visible")
					);
					UpdateCharacterHeroShown(companionGraphic);
					companionGraphic.SetNormalGraphicState();
				}
				else
				{
					ClearCompanion();
				}
				HeroAddedToSlot(hero);
				parentFormation.ActiveCampaign.EventDispatcher.FireHeroChanged(hero);


				SetNormalGraphicState();
				SetHeroAlpha();
			}
			else
			{
				ClearGraphic();
				ClearCompanion();
			}
			parentFormation.ClearFormationArrows(formationAbilityArrows);
			heroUIOverlay.Init(hero, parentFormation.ActiveCampaign.Gold);

			FireSlotHeroChanged();
			UpdateClipsVisibility();
		}

		/// <summary>
		/// When formation events are blocked, the notification is put off. The first deferred call
		/// subscribes to OnUnblockFormationEvents, and later calls only keep the flag set, so
		/// listeners are told once events resume.
		/// </summary>
		private void FireSlotHeroChanged()
		{
			if (parentFormation.TempBlockFormationEvents)
			{
				if (!needsSlotHeroChangedEvent)
				{
					parentFormation.OnUnblockFormationEvents += FireSlotHeroChanged;
				}
				needsSlotHeroChangedEvent = true;
			}
			else
			{
				needsSlotHeroChangedEvent = false;
				if (OnSlotHeroChange != null)
				{
					OnSlotHeroChange(this);
				}
			}
		}

		/// <summary>
		/// Full reset. It drops the hero without benching, clears graphics, ability handlers and
		/// effect keys, forgets melee attackers and force-removes every overlay. It also unlocks
		/// the slot, stops any run and returns to the base position. Ranged attackers are left for
		/// Update to expire.
		/// </summary>
		public void Clear()
		{
			ClearHero();
			ClearGraphic();
			formationAbilityEffects.Clear();
			effects.ClearEffectKeys();

			// The count is saved before clearing, so one MonsterStoppedAttacking event can be
			// raised afterwards.
			int attackerCount = attackingMonsters.Count;
			if (attackerCount > 0 && User.UserData.Instance.DebugBlockedSlots)
			{
				if (haveReportedBlockedSlot > 0)
				{
					Monster m = attackingMonsters.FirstOrDefault();
					if (m != null)
					{
						haveReportedBlockedSlot--;
						ServerRequests.Instance.ReportException("(" + GameSettings.Instance.InstanceID + ") FormationSlot.Clear() (slot " + slotDef.SlotID + ") "
							+ "Blocked Slot w/ Monster: (" + m.MonsterDef.ID + ") " + m.X + "," + m.Y + " " + m.Active + " " + m.State.ToString() + " " + (m.CurrentAttackTargets.Count() == 0 ? "(notarget)" : "(targets:" + String.Join(",", m.CurrentAttackTargets.Select(s => "" + s.SlotDef.SlotID).ToArray()) + ")")
							+ " health:" + m.Health + " tr:" + m.Transitioning + " st:" + m.IsStaticMonster + " stun:" + m.Stunned + " p:" + m.Paused,
							null);
					}
				}
			}

			attackingMonsters.Clear();
			if (attackerCount > 0 && OnAttackingMonstersChanged != null)
				OnAttackingMonstersChanged(this, AttackingMonsterChangeType.MonsterStoppedAttacking);

			// The keys are copied first, because each forced removal deletes from overlayGraphics.
			List<OverlaySource> allOverlays = overlayGraphics.Keys.ToList();
			foreach (OverlaySource src in allOverlays)
			{
				RemoveOverlayGraphic(src, true);
			}

			Locked = false;
			if (runHandler != null)
			{
				runHandler.Stop();
			}
			MoveSlot(SlotBasePosition);
		}

		public bool Locked
		{
			get
			{
				return locked;
			}
			set
			{
				locked = value;
			}
		}

		public FormationSlotSorting Sort
		{
			get
			{
				return this.slotSort;
			}
			set
			{
				if (slotSort != value)
				{
					this.slotSort = value;
				}
			}
		}

		/// <summary>
		/// A slot can be dragged only with a living, non-escort hero that no melee attacker has
		/// reached. The slot must also be unlocked, no other drag may be running, and the formation
		/// must allow a drag to start here.
		/// </summary>
		public bool Dragable
		{
			get
			{
				return parentFormation.IsStartDragAllowed(this) &&
					!parentFormation.IsDragging && !locked && hero != null &&
					hero.Alive &&
					!HaveAttackingMonstersReached &&
					!hero.IsEscort;
			}
		}

		/// <summary>
		/// Loads the hero and drag clip graphics and shows the hero UI; a hero must be seated.
		/// </summary>
		public void SetGraphic()
		{
			SetHeroGraphic();
			SetNormalGraphicState();
			dragClip.SetSequence(0, 0, false);
			dragClip.gotoAndStop(0);

			ShowHeroUIDisplays();
		}

		private void SetHeroGraphic()
		{
			// A HeroGraphic of -1 means there is no graphic, so both clips are cleared.
			if (hero.HeroGraphic != -1)
			{
				heroGraphic.SetHeroGraphicByID(hero.HeroGraphic, true);
				heroGraphic.SetAnimationFrames(hero.Def.AnimationFrames);

				dragClip.LoadFromGraphicID(hero.HeroGraphic);
			}
			else
			{
				heroGraphic.ClearGraphic();
				dragClip.ClearSprite();
			}
		}

		public CrusadersGame.GameScreen.Formations.Character.FormationCharacter HeroGraphic
		{
			get
			{
				return heroGraphic;
			}
		}

		public Drawable SlotExtrasOver
		{
			get
			{
				return slotExtrasOver;
			}
		}

		public Drawable SlotExtrasUnder
		{
			get
			{
				return slotExtrasUnder;
			}
		}

		public Drawable HeroExtrasOver
		{
			get
			{
				return heroExtrasOver;
			}
		}

		public Drawable HeroExtrasUnder
		{
			get
			{
				return heroExtrasUnder;
			}
		}

		public Drawable SelectUnder
		{
			get
			{
				return selectUnder;
			}
		}

		public Drawable SlotButtonsOver
		{
			get
			{
				return slotButtonsOver;
			}
		}

		public CrusadersGame.GameScreen.Formations.Character.FormationCharacter Companion
		{
			get
			{
				return companionGraphic;
			}
		}

		/// <summary>
		/// Acts only when the companion has a graphic.
		/// </summary>
		public void ClearCompanion()
		{
			if (companionGraphic.HasGraphic)
			{
				companionGraphic.ClearGraphic();
				companionGraphic.RemoveFromParent();
			}
		}

		public int AttackX
		{
			get
			{
				return (int)(slotBasePosition.x + attackOffset.x);
			}
		}

		public int AttackY
		{
			get
			{
				return (int)(slotBasePosition.y + attackOffset.y);
			}
		}

		public Formation ParentFormation
		{
			get
			{
				return parentFormation;
			}
		}

		public bool IsRealSlot
		{
			get
			{
				return isRealSlot;
			}
		}

		public FormationSlotArrowGenerator FormationAbilityArrows
		{
			get { return formationAbilityArrows; }
		}

		public Hero GetHero()
		{
			return hero;
		}

		Hero ISource<Hero>.GetAs()
		{
			return hero;
		}
		#endregion

		#region Update
		/// <summary>
		/// Per-frame step. Ranged attacker timers count down by timeElapsed, and expired ones are
		/// removed together with a single MonsterStoppedAttacking event. For example, entries at
		/// 0.3 and 0.1 with timeElapsed 0.2 leave one at 0.1 and remove the other. Then, outside
		/// area transitions and with a living hero, battle timers advance and a ready attack starts
		/// on the clip named by the attack definition. Returns true when an attack started.
		/// </summary>
		public bool Update(float timeElapsed, bool attackAllowed = true)
		{
			#region range attacks
			tmpRangedAttackers.AddRange(attackingRangedMonsters.Keys);
			foreach (var attacker in tmpRangedAttackers)
			{
				attackingRangedMonsters[attacker] -= timeElapsed;
			}
			tmpRangedAttackers.Clear();

			foreach (var attacker in attackingRangedMonsters.Keys)
			{
				if (attackingRangedMonsters[attacker] <= 0)
				{
					tmpRangedAttackers.Add(attacker);
				}
			}

			if (tmpRangedAttackers.Count > 0)
			{
				foreach (var attacker in tmpRangedAttackers)
				{
					attackingRangedMonsters.Remove(attacker);
				}

				tmpRangedAttackers.Clear();

				if (OnAttackingMonstersChanged != null)
					OnAttackingMonstersChanged(this, AttackingMonsterChangeType.MonsterStoppedAttacking);
			}
			#endregion

			bool newAttack = false;

			if (!ParentFormation.GameController.Transistioning && hero != null && hero.Alive)
			{
				hero.UpdateBattleTimers(timeElapsed);
				if (attackAllowed && !hero.Attacking && hero.AttackReady)
				{
					AttackDef atk = hero.ReadyAttack;

					FormationCharacter attackClip = null;

					// Any value other than Companion plays on the hero graphic.
					switch (atk.AnimationInfo.Character)
					{
						case AttackDef.AttackCharacter.Companion:
							attackClip = companionGraphic;
							break;
						default:
						case AttackDef.AttackCharacter.Hero:
							attackClip = heroGraphic;
							break;
					}

					newAttack = attackClip.Attack(hero, atk, true);
					if (atk.IsUltimate)
						parentFormation.GameController.TutorialEvents.FireUltimateUsed(hero);
				}
				heroUIOverlay.UpdateAttackTime();
			}

			if (newAttack)
			{
				LastAttackedTime = Utils.NowTime();
			}

			// Hero extras follow the hero graphic's current position instead of the slot position.
			UpdateClipPosition(heroExtrasOver, new Vector2(heroGraphic.X, heroGraphic.Y));
			UpdateClipPosition(heroExtrasUnder, new Vector2(heroGraphic.X, heroGraphic.Y));


			return newAttack;
		}

		/// <summary>
		/// On an area change a queued ultimate is dropped, and on console the health bar is
		/// refreshed and hidden.
		/// </summary>
		private void AreaChanged(ActiveCampaignData e, AreaLevel areaLevel, bool wasUserAction)
		{
			if (hero != null && hero.Alive)
			{
				if (hero.AttackReady && hero.ReadyAttack.IsUltimate)
					hero.ReadyAttack.Dequeue();

				if (GameSettings.IsConsole)
				{
					consoleHealthBar.SetHealth(hero.Health, false, true);
					consoleHealthBar.Hide();
				}
			}
		}

		public void SetFormationUnderAttackAnimation()
		{
			if (attackingMonsters.Count == 0 && HasHero && hero.Alive && companionGraphic.HasGraphic)
			{
				if (!companionGraphic.IsAttacking)
				{
				}
			}
		}





		public void StartHopAnimation()
		{
			heroGraphic.StartHopAnimation();
			if (companionGraphic.HasGraphic && !companionGraphic.IsAttacking)
				companionGraphic.StartHopAnimation();
		}

		private void StopHop()
		{
			heroGraphic.StopHop();
			if (companionGraphic.HasGraphic)
				companionGraphic.StopHop();
		}

		public void SetNormalGraphicState()
		{
			heroGraphic.SetNormalGraphicState();
			if (companionGraphic.HasGraphic && !companionGraphic.IsAttacking)
				companionGraphic.SetNormalGraphicState();
		}

		private void RestoreAnimation()
		{
			heroGraphic.RestoreAnimation();
			if (companionGraphic.HasGraphic)
				companionGraphic.RestoreAnimation();
		}

		#region Attacking Monsters
		/// <summary>
		/// Ranged attackers are keyed by the monster's MonsterTarget.
		/// </summary>
		public bool IsMonsterAttacking(Monster monster)
		{
			return attackingMonsters.Contains(monster) || attackingRangedMonsters.ContainsKey(monster.MonsterTarget);
		}

		public int NumAttackingMonstersReached
		{
			get
			{
				return attackingMonsters.Count;
			}
		}

		public int NumRangedAttackingMonsters
		{
			get
			{
				return attackingRangedMonsters.Count;
			}
		}

		public int NumAttackers
		{
			get
			{
				return attackingMonsters.Count + attackingRangedMonsters.Count;
			}
		}

		/// <summary>
		/// Adding an attacker that is already in the set neither grows the set nor fires the event.
		/// </summary>
		public void AddAttacker(Monster attacker)
		{
			if (!attackingMonsters.Contains(attacker))
			{
				attackingMonsters.Add(attacker);
				if (OnAttackingMonstersChanged != null)
					OnAttackingMonstersChanged(this, AttackingMonsterChangeType.MonsterStartedAttacking);
			}
		}

		/// <summary>
		/// Adding a ranged attacker that is already present only resets its remaining time, and the
		/// started event fires only for a new key. The tutorial event fires on every call.
		/// </summary>
		public void AddRangedAttacker(MonsterTarget attacker, double timeAsAttacker)
		{
			parentFormation.GameController.TutorialEvents.FireRangedEnemyAttacked();
			int prevCount = attackingRangedMonsters.Count;
			attackingRangedMonsters[attacker] = timeAsAttacker;
			if (attackingRangedMonsters.Count != prevCount)
			{
				// only fire on first receive
				if (OnAttackingMonstersChanged != null)
					OnAttackingMonstersChanged(this, AttackingMonsterChangeType.MonsterStartedAttacking);
			}
		}

		/// <summary>
		/// When the last melee attacker leaves, poses return to normal.
		/// </summary>
		public void RemoveAttacker(Monster attacker)
		{
			if (attackingMonsters.Contains(attacker))
			{
				attackingMonsters.Remove(attacker);
				if (attackingMonsters.Count == 0)
				{
					SetNormalGraphicState();
				}

				if (OnAttackingMonstersChanged != null)
					OnAttackingMonstersChanged(this, AttackingMonsterChangeType.MonsterStoppedAttacking);
			}
		}

		public bool HaveAttackingMonstersReached
		{
			get
			{
				return attackingMonsters.Count > 0;
			}
		}

		public bool IsUnderRangedAttack
		{
			get
			{
				return attackingRangedMonsters.Count > 0;
			}
		}

		public bool IsUnderAnyAttack
		{
			get
			{
				return attackingRangedMonsters.Count + attackingMonsters.Count > 0;
			}
		}
		#endregion

		#endregion

		#region Events
		/// <summary>
		/// Compares the cached alive state with the new one, so Killed and Revived fire only on a
		/// change of state, not on every health change.
		/// </summary>
		private void HealthChanged(Hero h, double amount)
		{
			bool prevState = heroAlive;
			heroAlive = h.Alive;

			heroUIOverlay.UpdateHealth();

			if (prevState && !heroAlive)
				Killed();
			if (!prevState && heroAlive)
				Revived();
		}

		private void TempHPChanged(Hero h, double tempHP, double maxTempHP)
		{
			heroUIOverlay.UpdateTempHP();
		}
		#endregion

		#region Miscellaneous
		/** POP HEALTH TEXT STUFF */
		public enum PopHealthType
		{
			Heal,
			Damage
		}

		private FloatText currentHealText;
		private FloatText currentDmgText;

		/// <summary>
		/// Keeps at most one heal text and one damage text alive. While one is still playing,
		/// further amounts are added to it; its completion callback returns it to the pool and
		/// clears the field. The text starts at the base x and at the base y minus the hero's
		/// EyeHeight, with Z 10 past the base y. A hero must be seated, since HeroDef is read.
		/// </summary>
		public void PopHealthText(double amount, PopHealthType type)
		{
			int y = (int)(slotBasePosition.y - HeroDef.EyeHeight);

			switch (type)
			{
				case (PopHealthType.Heal):
					if (currentHealText == null)
					{
						currentHealText = parentFormation.FloatTextPool.GetNextObject();
						currentHealText.Play(amount, "%AMOUNT%", Color.green, (int)slotBasePosition.x, y, () =>
						{
							ReturnFloat(currentHealText);
							currentHealText = null;
						}, layer);
					}
					else
					{
						currentHealText.AddAmount(amount);
					}

					currentHealText.Clip.Z = slotBasePosition.y + 10;

					break;

				case (PopHealthType.Damage):

					if (currentDmgText == null)
					{
						currentDmgText = parentFormation.FloatTextPool.GetNextObject();
						currentDmgText.Play(amount, "%AMOUNT%", Color.red, (int)slotBasePosition.x, y, () =>
						{
							ReturnFloat(currentDmgText);
							currentDmgText = null;
						}, layer);
					}
					else
					{
						currentDmgText.AddAmount(amount);
					}

					currentDmgText.Clip.Z = slotBasePosition.y + 10;

					break;
			}
		}

		private void ReturnFloat(FloatText pop)
		{
			if (parentFormation != null)
				parentFormation.FloatTextPool.ReturnObject(pop);
		}
		private void ReturnPop(PopText pop)
		{
			if (parentFormation != null)
				parentFormation.PopTextPool.ReturnObject(pop);
		}

		/// <summary>
		/// A hero must be seated. A dead hero gets nothing and 0 is returned. Otherwise the value
		/// from HealHealthFromSource is shown as heal text and returned.
		/// </summary>
		public double HealHero(double amount, Effect fromEffect)
		{
			if (hero.Alive)
			{
				if (GameSettings.IsConsole && hero.Health < hero.MaxHealth)
				{
					healEffect.Alpha = 1;
					healEffect.gotoAndPlay(0);

					healEffect.StopAtEnd = true;

					healEffect.AnimationCompleted =
						(d) =>
						{
							d.Alpha = 0;
						};
				}

				double newHealth = hero.HealHealthFromSource(amount, fromEffect);
				PopHealthText(newHealth, PopHealthType.Heal);
				if (GameSettings.IsConsole)
					consoleHealthBar.SetHealth(hero.Health, false, true);
				return newHealth;
			}

			return 0;
		}
		#endregion

		#region Parry
		public void AddParry(ParryDamageHandler parry)
		{
			parryEffects.Add(parry);
		}

		public void RemoveParry(ParryDamageHandler parry)
		{
			if (parryEffects.Contains(parry))
			{
				parryEffects.Remove(parry);
			}
		}

		/// <summary>
		/// True if any registered handler is active now; false when none is registered.
		/// </summary>
		public bool DamageIsParried()
		{
			return parryEffects.Any((parry) =>
			{
				return parry.ParryActive;
			});
		}
		#endregion


		/// <summary>
		/// Temporary HP is removed first so the health change below lands on real health.
		/// canReviveIfDead false makes the kill go through.
		/// </summary>
		public void KillHero()
		{
			// Has no effect on an empty slot or a dead hero.
			if (hero != null && hero.Alive)
			{
				if (hero.TemporaryHP > 0)
					hero.RemoveTempHP(hero.TemporaryHP);
				hero.ChangeHealthBy(-hero.Health, canReviveIfDead: false);
			}
		}

		/// <summary>
		/// Ignored for an empty slot, a dead hero, or during area transitions. When popDamage is
		/// set, the text shows the value returned by TakeDamage, not the requested amount.
		/// </summary>
		public void DamageHero(double amount, bool popDamage, IEffectSource source = null, Hero.HeroDamageType damageType = Hero.HeroDamageType.Other)
		{
			if (hero != null && hero.Alive && !parentFormation.GameController.Transistioning)
			{
				double curHealth = hero.Health;
				double damageDone = hero.TakeDamage(amount, source, damageType);

				heroGraphic.Hit();
				PlayDamagedSound();

				// Start the timer after formations damages, mostly useful in mobile for showing the bars when they are screened by fingers
				if (User.UserOptions.HideFormationCircles)
				{
					ShowUI(false);
					parentFormation.StartFadeSlotsTimer();
				}

				if (popDamage)
					PopHealthText(damageDone, PopHealthType.Damage);
				if (GameSettings.IsConsole)
				{
					consoleHealthBar.SetHealth(hero.Health, false, true);
					if (hero.Health <= 0)
						consoleHealthBar.Hide();
				}
			}
		}

		/// <summary>
		/// Skipped while the previous pain sound's 0.25 second window runs, when the hero is dead,
		/// or when it has no pain sounds. If the random pick equals the last index, it steps up
		/// one, or down one at the top end; with a single sound it stays at 0.
		/// </summary>
		private void PlayDamagedSound()
		{
			if (!hero.Alive ||
				HeroDef.PainSounds.Count == 0 ||
				painSoundTimer.Active)
			{
				return;
			}
				
			int soundIndex = UnityEngine.Random.Range(0, HeroDef.PainSounds.Count - 1);
			if (soundIndex == lastPainSoundIndex)
			{
				// avoid replicate sound
				if (soundIndex + 1 <= HeroDef.PainSounds.Count - 1)
					soundIndex++;
				else if (soundIndex - 1 >= 0)
					soundIndex--;
			}

			AudioSource source = SoundPlayer.Instance.PlaySound(HeroDef.PainSounds[soundIndex], 0.5f, true);

			// soundIndex may change if we have to avoid the same sound
			// we track the actual sound played
			lastPainSoundIndex = soundIndex;
			painSoundTimer.Start(painSoundMinTime, () => { }, false);
		}

		/// <summary>
		/// Drops hover and any drag, resets poses and dims the dead hero through SetHeroAlpha;
		/// UpdateClipsVisibility then hides bubbles and the hero UI.
		/// </summary>
		public void Killed()
		{
			MouseExit();
			StopDragging(false);

			SetNormalGraphicState();
			SetHeroAlpha();
			UpdateClipsVisibility();
		}

		/// <summary>
		/// Restores the pose, opacity and the clips hidden at death.
		/// </summary>
		public void Revived()
		{
			SetNormalGraphicState();
			SetHeroAlpha();

			UpdateClipsVisibility();
		}

		/// <summary>
		/// A hero must be seated.
		/// </summary>
		public void RestoreHeroHealth()
		{
			hero.RestoreHealth();
			SetNormalGraphicState();
			SetHeroAlpha();
		}

		/// <summary>
		/// Without an override, a living hero is opaque and a dead one drawn at 0.3 alpha. On
		/// console during a drag, living heroes in slots other than the dragging slot also drop to
		/// 0.3. The bubble stack follows only the alive state and ignores overrides. Empty slots
		/// are skipped.
		/// </summary>
		public void SetHeroAlpha(float? overrideAlpha = null)
		{
			if (!HasHero)
				return;

			if (overrideAlpha.HasValue)
			{
				heroGraphic.HeroGraphic.Alpha = overrideAlpha.Value;
			}
			else
			{
				heroGraphic.HeroGraphic.Alpha = hero.Alive ? 1 : 0.3f;
				if (GameSettings.IsConsole)
				{
					if (heroGraphic.HeroGraphic.Alpha == 1 && this.ParentFormation.IsDragging)
						heroGraphic.HeroGraphic.Alpha = this == this.ParentFormation.DraggingSlot ? 1 : 0.3f;
				}
			}

			bubbleStack.Alpha = hero.Alive ? 1 : 0.3f;
		}

		/// <summary>
		/// Add the UI that goes with the hero (Bars & Icons).
		/// </summary>
		public void ShowHeroUIDisplays()
		{
			if (!GameSettings.IsConsole)
			{
				AddClip(heroUIOverlay.OverLayer);
				AddClip(heroUIOverlay.UnderLayer);
			}
		}

		/// <summary>
		/// Clears the hero and drag clip graphics, detaches every clip, then re-attaches clips by
		/// their default states; an empty slot keeps only its AlwaysAdded layers.
		/// </summary>
		public void ClearGraphic()
		{
			heroGraphic.ClearGraphic();
			dragClip.SetGraphicDef(null);

			foreach (var clip in allClips.Keys)
			{
				clip.RemoveFromParent();
			}

			UpdateFormationSlotClips();
		}

		/// <summary>
		/// Hover feedback during a drag: the target's circle grows to 1.4 scale and returns to 1
		/// when the pointer leaves.
		/// </summary>
		private void DraggedOver()
		{
			ScaleFormationCircleBig();
		}

		public void ScaleFormationCircleBig()
		{
			formationCircle.ScaleX = 1.4f;
			formationCircle.ScaleY = 1.4f;
		}

		private void DraggedOff()
		{
			ScaleFormationCircleNormal();
		}

		public void ScaleFormationCircleNormal()
		{
			formationCircle.ScaleX = 1;
			formationCircle.ScaleY = 1;
		}

		/// <summary>
		/// Stores the selection for later tweens. While the upgrade effect plays, it fades to full
		/// alpha when selected or 0.5 otherwise, hides selectUnder and returns true. Otherwise
		/// selectUnder is shown and false is returned.
		/// </summary>
		public bool OnGamepadSelectionChanged(bool wasSelected)
		{
			selected = wasSelected;

			if (upgradeFront.isPlaying())
			{
				fadeUpgrade.Init((a) =>
				{
					upgradeFront.Alpha = upgradeBack.Alpha = a;
				}, SimpleTween.EaseLinear, upgradeFront.Alpha, selected ? 1 : 0.5f, 0.15f);

				selectUnder.Alpha = 0;

				return true;
			}
			else
			{
				selectUnder.Alpha = 1;
			}
			return false;
		}

		private SimpleTween fadeUpgrade = new SimpleTween();

		/// <summary>
		/// Starts only if no upgrade fade is running. It clears any stop-on-finish callback left by
		/// HideUpgradeEffect, so the animations keep playing.
		/// </summary>
		public void ShowUpgradeEffect(ActiveCampaignData e)
		{
			if (!fadeUpgrade.Active)
			{
				fadeUpgrade.Init((a) =>
				{
					upgradeFront.Alpha = upgradeBack.Alpha = a;
				}, SimpleTween.EaseLinear, upgradeFront.Alpha, selected ? 1 : 0.5f, 0.15f);

				fadeUpgrade.OnFinish = null;
				selectUnder.Alpha = 0;

				upgradeFront.play(Drawable.PlayMode.Forwards);
				upgradeBack.play(Drawable.PlayMode.Forwards);
			}
		}

		/// <summary>
		/// Fades the upgrade drawables to 0 over 0.15 seconds and stops their animations when the
		/// fade ends.
		/// </summary>
		public void HideUpgradeEffect()
		{
			fadeUpgrade.Init((a) =>
			{
				upgradeFront.Alpha = upgradeBack.Alpha = a;
			}, SimpleTween.EaseLinear, upgradeFront.Alpha, 0, 0.15f);

			selectUnder.Alpha = 1;

			fadeUpgrade.OnFinish = () =>
			{
				upgradeFront.stop();
				upgradeBack.stop();
			};
		}

		/// <summary>
		/// Console-only drawables, attached in HeroAddedToSlot.
		/// </summary>
		private Drawable healEffect = new Drawable("Effect_Heal");
		private MonsterHealthBar consoleHealthBar = new MonsterHealthBar();

		private Drawable upgradeFront = new Drawable("Effect_UpgradeFront");
		private Drawable upgradeBack = new Drawable("Effect_UpgradeBack");

		private Drawable levelUpFront = new Drawable("Effect_LevelUpFront");
		private Drawable levelUpBack = new Drawable("Effect_LevelUpBack");
		private SimpleTween fadeLevelUp = new SimpleTween();

		public void CheckUpgradeEffect(ActiveCampaignData e)
		{
		}

		public void DoLevelUpFlare()
		{
			heroUIOverlay.DoLevelUpFlare();
		}

		private UnityGameEngine.GamePad.ConsoleButton heroAvailable = new UnityGameEngine.GamePad.ConsoleButton();

		public void CheckHeroAvailableEffect(ActiveCampaignData e)
		{
		}

		private bool fadeIn = true;
		private SimpleTween pulseHeroAvailable = new SimpleTween();
		/// <summary>
		/// Timer created with 2 seconds; its TimeLeft sets the ranges and durations of the pulse.
		/// </summary>
		private SimpleTimer pulseTimer = new SimpleTimer(2f, null, true);

		/// <summary>
		/// Alpha follows the sine of the tweened value. The first call after a reset tweens up from
		/// 0, and later calls tween back down to 0.
		/// </summary>
		public void ShowHeroAvailableEffect(ActiveCampaignData e)
		{
			if (!pulseHeroAvailable.Active)
			{
				if (fadeIn)
				{
					pulseHeroAvailable.Init((t) =>
					{
						heroAvailable.Alpha = (float)Math.Sin(t);
					}, SimpleTween.EaseLinear, 0, (float)Math.PI * pulseTimer.TimeLeft / 2f / 2f, pulseTimer.TimeLeft / 2f);

					fadeIn = false;
				}
				else
				{
					pulseHeroAvailable.Init((t) =>
					{
						heroAvailable.Alpha = (float)Math.Sin(t);
					}, SimpleTween.EaseLinear, (float)Math.PI * pulseTimer.TimeLeft / 2f, 0, pulseTimer.TimeLeft);
				}

				pulseHeroAvailable.OnFinish = () => { CheckHeroAvailableEffect(e); };
			}

		}

		/// <summary>
		/// Fades the button out and resets fadeIn, so the next ShowHeroAvailableEffect starts with
		/// the rising half again.
		/// </summary>
		public void HideHeroAvailableEffect()
		{
			pulseHeroAvailable.Init((a) =>
			{
				heroAvailable.Alpha = a;
			}, SimpleTween.EaseLinear, heroAvailable.Alpha, 0, 0.15f);

			pulseHeroAvailable.OnFinish = null;
			fadeIn = true;
		}

		/// <summary>
		/// Ignored during transitions. A seated slot checks upgrades and an empty one checks hero
		/// availability.
		/// </summary>
		private void GoldChangedEvent(ActiveCampaignData e, double gold)
		{
			if (e.GameController.Transistioning)
				return;

			if (hero != null)
			{
				CheckUpgradeEffect(e);
			}
			else
			{
				CheckHeroAvailableEffect(e);
			}
		}

		private void HeroLevelAmountEvent(ActiveCampaignData e, int data)
		{
			if (hero != null)
			{
				CheckUpgradeEffect(e);
			}
		}

		/// <summary>
		/// Acts only for this slot's hero. The upgrade fade is replaced by a tween to 0, a level-up
		/// tween to 1 is created, and the level-up animations play once from the start.
		/// </summary>
		private void HeroLeveledEvent(ActiveCampaignData e, Hero leveledHero)
		{
			if (hero == leveledHero)
			{
				fadeUpgrade = new SimpleTween((a) =>
				{
					upgradeFront.Alpha = upgradeBack.Alpha = a;
				}, SimpleTween.EaseLinear, upgradeFront.Alpha, 0, 0.15f);

				fadeLevelUp = new SimpleTween((a) =>
				{
					levelUpFront.Alpha = levelUpBack.Alpha = a;
				}, SimpleTween.EaseLinear, levelUpFront.Alpha, 1, 0.15f);

				levelUpFront.gotoAndPlay(0);
				levelUpBack.gotoAndPlay(0);

				levelUpFront.StopAtEnd = true;
				levelUpBack.StopAtEnd = true;

				levelUpFront.AnimationCompleted = (d) =>
				{
					CheckUpgradeEffect(e);
				};
			}
		}

		private void SeatSwappedEvent(ActiveCampaignData e, int seat)
		{
			if (hero == null)
			{
				CheckHeroAvailableEffect(e);
			}
		}

		private void SlotChangedEvent(ActiveCampaignData e, Hero slotHero)
		{
			if (hero != null)
			{
				CheckUpgradeEffect(e);
				HideHeroAvailableEffect();
			}
			else
			{
				CheckHeroAvailableEffect(e);
			}
		}

		private Drawable topDPSIcon = new Drawable("SingleCheckIcon");

		/// <summary>
		/// The icon turns on when no other seated hero has strictly higher DPS, so tied heroes all
		/// count as best.
		/// </summary>
		private void DPSChangedEvent(ActiveCampaignData e, bool up)
		{
			if (hero == null)
			{
				return;
			}

			bool best = true;
			foreach (var slot in parentFormation.Slots)
			{
				if (slot.hero == null)
				{
					continue;
				}

				if (slot.hero.DPS > hero.DPS)
				{
					best = false;
					break;
				}
			}

			if (best)
			{
				topDPSIcon.Alpha = 1;
			}
			else
			{
				topDPSIcon.Alpha = 0;
			}
		}

		#region Console Stuff
		/// <summary>
		/// A console drag has no drag clip or pointer. The slot's base position is scaled from a
		/// 1080-high layout to the screen: base (600, 300) on a 720-high screen reports (400, 200).
		/// </summary>
		public void ConsoleDragInitiated()
		{
			isDragging = true;


			double scaleFactor = (double)GameSettings.ScreenHeight / 1080.0;

			if (OnDragging != null)
				OnDragging(this, new Vector2((int)(slotBasePosition.x * scaleFactor), (int)(slotBasePosition.y * scaleFactor)));
		}

		/// <summary>
		/// On console the caller chooses the hover target.
		/// </summary>
		public void ConsoleMoveDrag(FormationSlot newDraggingOverSlot)
		{
			draggingOverSlot = newDraggingOverSlot;
		}

		/// <summary>
		/// Always reports a completed drop at this slot's scaled base position, then fades the
		/// arrows.
		/// </summary>
		public void ConsoleStopDragging()
		{
			isDragging = false;
			draggingOverSlot = null;

			double scaleFactor = (double)GameSettings.ScreenHeight / 1080.0;

			if (OnDragged != null)
				OnDragged(this, new Vector2((int)(slotBasePosition.x * scaleFactor), (int)(slotBasePosition.y * scaleFactor)), true);

			parentFormation.FadeFormationArrows();
		}
		#endregion
	}
}
