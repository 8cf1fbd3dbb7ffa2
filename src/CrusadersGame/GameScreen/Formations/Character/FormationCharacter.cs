/*
 * Shows one formation slot's character as a container holding a hero sprite, whose frame sequence
 * switches between idle, walk, hit and KO. Animation objects are kept in a per-type cache, and at
 * most one of them is the active animation at any time. SetAnimation, StopAnimation and AttackDone
 * replace or clear the active animation and raise OnAnimationChanged. Visibility changes are
 * reported to the parent slot. FormationCharacterAnimation is the base for these animations: it
 * keeps active and paused flags, hands out its done callback at most once on Stop or Complete, and
 * binds callbacks to sprite frames.
 */
using System.Collections.Generic;
using System;
using UnityGameEngine.Display;
using UnityEngine;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.Formations.Character {
	public class FormationCharacter : Drawable {
		private bool shouldBeVisible = false;
		public bool DefaultVisible = true;
		protected Drawable heroGraphic = new Drawable();
		public AnimationSequencesDef AniFrames = new AnimationSequencesDef(0, 1, 2, 3, 4, 5, 6, 7, 3);
		public Vector2 DefaultPosition = new Vector2();
		public float DefaultDepth;
		private FormationCharacterAnimation activeAnimation;
		/// <summary>
		/// Keyed by the concrete animation type, so each type is built once per character and then
		/// reused.
		/// </summary>
		private Dictionary<Type, FormationCharacterAnimation> cachedAnimations = new Dictionary<Type, FormationCharacterAnimation>();
		public Action OnAnimationChanged;
		private CrusadersGameController gameController;
		private FormationSlot parentSlot;

		/// <summary>
		/// parentSlot must be non-null here because its formation is read for the game controller.
		/// ShouldBeVisible is set before parentSlot is assigned, so this first change does not
		/// notify the slot.
		/// </summary>
		public FormationCharacter(FormationSlot parentSlot) : base() {
			ShouldBeVisible = true;
			this.parentSlot = parentSlot;
			gameController = parentSlot.ParentFormation.GameController;
			MouseEnabled = false;
			heroGraphic.MouseEnabled = false;
			heroGraphic.OnGraphicChanged += HeroGraphicChanged;
			addChild(heroGraphic);
			HasGraphic = false;
		}

		public bool ShouldBeVisible {
			get {
				return shouldBeVisible;
			}

			set {
				// Only a real change notifies the slot, so setting the same value twice costs
				// nothing.
				if (shouldBeVisible != value) {
					shouldBeVisible = value;
					if (parentSlot != null) {
						parentSlot.UpdateCharacterHeroShown(this);
					}
				}
			}
		}

		public void SetAnimationFrames(AnimationSequencesDef animationFrames) {
			AniFrames = animationFrames;
		}

		public Drawable HeroGraphic { 
			get {
				return heroGraphic;
			}
		}

		/// <summary>
		/// Returns the cached instance when there is one. Otherwise it either returns null, or uses
		/// reflection to build one through a public constructor that takes a FormationCharacter. T
		/// must have such a constructor, or Invoke is called on a null ConstructorInfo.
		/// </summary>
		public T GetAnimation<T> (bool createIfNotFound = true) where T : FormationCharacterAnimation {
			Type animationType = typeof(T);

			if (cachedAnimations.ContainsKey (animationType)) {
				return (T)(object)cachedAnimations [animationType];
			}
			else if (createIfNotFound) {
				System.Reflection.ConstructorInfo c = animationType.GetConstructor (new Type[] { typeof(FormationCharacter) });
				T newAnimation = (T)c.Invoke (new System.Object[] { this});
				cachedAnimations [animationType] = newAnimation;
				return newAnimation;
			}

			return null;
		}

		public FormationCharacterAnimation ActiveAnimation {
			get {
				return activeAnimation;
			}
		}

		public CrusadersGameController GameController {
			get {
				return gameController;
			}
		}

		public Area Area {
			get {
				return gameController.Area;
			}
		}

		public Drawable CharacterLayer {
			get {
				return GameController.GameScreen.CharacterLayer;
			}
		}

		public FormationSlot ParentSlot {
			get {
				return parentSlot;
			}
		}

		public bool HasGraphic {
			get;
			internal set;
		}

		public void SetHeroGraphicByID(int id, bool defaultVisible) {
			// An active animation that expects a graphic change keeps running, because
			// ClearGraphic would stop it through Stop.
			if (activeAnimation == null || !activeAnimation.ExpectingHeroGraphicChange) {
				ClearGraphic();
			}
			heroGraphic.LoadFromGraphicID(id, -1, -1);
			SetGameObjectName("FormationCharacter_" + heroGraphic.Graphic.Name);
			HasGraphic = true;
			DefaultVisible = defaultVisible;
			ShouldBeVisible = defaultVisible;
		}

		public void ClearGraphic() {
			SetGameObjectName("FormationCharacter");
			HasGraphic = false;
			Stop();
			heroGraphic.SetGraphicDef(null);
			heroGraphic.ClearSprite();
		}

		public void HeroGraphicChanged(Drawable heroGraphic) {
		}

		/// <summary>
		/// True only while a graphic is loaded and the active animation is one of these attack
		/// types, or a subclass of one, because `is` matches subclasses.
		/// </summary>
		public bool IsAttacking {
			get {
				return HasGraphic && activeAnimation != null && (activeAnimation is FormationCharacterAnimationAttack || activeAnimation is FormationCharacterAnimationRangedAttack || activeAnimation is FormationCharacterAnimationBooAttack || activeAnimation is FormationCharacterAnimationStrixUltimate || activeAnimation is FormationCharacterAnimationNrakkUltimate || activeAnimation is FormationCharacterAnimationEvelynUltimate);
			}
		}

		public void PauseAnimation() {
			if (activeAnimation != null) {
				activeAnimation.Pause();
			}
		}

		public void RestoreAnimation() {
			if (activeAnimation != null) {
				activeAnimation.Resume();
			}
		}

		public void SetAnimation(FormationCharacterAnimation animation) {
			// The previous animation is stopped only if it differs from the new one and is still
			// active. Stopping it fires its done callback with finished = false.
			if (activeAnimation != animation && activeAnimation != null && activeAnimation.Active) {
				activeAnimation.Stop();
			}
			activeAnimation = animation;
			if (OnAnimationChanged != null) {
				OnAnimationChanged();
			}
		}

		/// <summary>
		/// Unlike SetAnimation(null), this always calls Stop on the current animation, even when it
		/// is no longer active.
		/// </summary>
		private void StopAnimation() {
			if (activeAnimation != null) {
				activeAnimation.Stop();
				activeAnimation = null;
				if (OnAnimationChanged != null) {
					OnAnimationChanged();
				}
			}
		}

		public void StartHopAnimation() {
			FormationCharacterAnimationHop hopAnimation = GetAnimation<FormationCharacterAnimationHop>();
			SetAnimation(hopAnimation);
			hopAnimation.Start();
		}

		public void StopHop() {
			// Passing false avoids creating a hop animation just to stop it. activeAnimation is
			// left unchanged.
			FormationCharacterAnimationHop hopAnimation = GetAnimation<FormationCharacterAnimationHop>(false);
			if (hopAnimation != null && hopAnimation.Active) {
				hopAnimation.Stop();
			}
		}

		public void SetHeroPos(Vector2 pos, bool updateDepth = true) {
			SetHeroPos(pos.x, pos.y, updateDepth);
		}

		public void SetHeroPos(float x, float y, bool updateDepth = true) {
			X = x;
			Y = y;
			if (updateDepth) {
				// The slot works out the depth from the new Y, so characters lower on screen can
				// be drawn in a different order from those above them.
				Z = parentSlot.CalculateClipZ(this, Y);
			}
		}

		public void RestoreDefaultDepth() {
			Z = DefaultDepth;
		}

		public void RestoreDefaultPosition() {
			X = DefaultPosition.x;
			Y = DefaultPosition.y;
			Z = DefaultDepth;
		}

		public bool AreDefaultAnimationsStopped() {
			// True only when this is the slot's main hero graphic and the slot has a hero whose
			// attacks are disabled. In that case PlayFrames holds frame 0 unless forcePlay is set.
			return this == parentSlot.HeroGraphic && parentSlot.GetHero() != null && !parentSlot.GetHero().AttacksEnabled;
		}

		private void PlayFrames(bool forcePlay = false) {
			if (AreDefaultAnimationsStopped() && !forcePlay) {
				heroGraphic.gotoAndStop(0);
			}
			else {
				heroGraphic.gotoAndPlay(0);
			}
		}

		public void Hit() {
			Hero hero = parentSlot.GetHero();
			// Assumes the slot has a hero. A hit is ignored while that hero is attacking.
			if (hero.Attacking) {
				return;
			}
            
			StopAnimation();
			heroGraphic.SetSequence(AniFrames.GetHit);
			heroGraphic.StopAtEnd = true;
			// The hit sequence plays once, then SetNormalGraphicState restores the idle, walk or
			// KO state.
			heroGraphic.AnimationCompleted = SetNormalGraphicState;
			PlayFrames(true);
		}

		public void KOed() {
			StopAnimation();
			heroGraphic.SetSequence(AniFrames.KOed);
			heroGraphic.StopAtEnd = false;
			PlayFrames(true);
		}

		public void Walk() {
			StopAnimation();
			heroGraphic.SetSequence(AniFrames.Walk);
			heroGraphic.StopAtEnd = false;
			PlayFrames();
		}

		public void Stop() {
			StopAnimation();
			heroGraphic.SetSequence(AniFrames.Idle);
			heroGraphic.StopAtEnd = false;
			PlayFrames();
		}

		/// <summary>
		/// The unused Drawable parameter lets this method serve as an AnimationCompleted handler.
		/// It does nothing without a hero or during an attack. Otherwise it goes idle, switches to
		/// KO if the hero is dead, and, while no attacking monsters have reached the slot, resets
		/// ScaleX to 1 and walks while the background scrolls.
		/// </summary>
		public void SetNormalGraphicState(Drawable d = null) {
			if (!parentSlot.HasHero || IsAttacking) {
				return;
			}

			Stop();

			Hero hero = parentSlot.GetHero();

			if (!hero.Alive) {
				KOed();
				return;
			}

			if (!parentSlot.HaveAttackingMonstersReached) {
				heroGraphic.ScaleX = 1;

				if (Area.Active && Area.ScrollingBackground.Speed != 0) {
					Walk();
				}
			}
		}

		public void SetNormalCompanionState() {
			if (Area.Active && Area.ScrollingBackground.Speed != 0) {
				Walk();
			}
			else {
				Stop();
			}
		}

		public bool Attack(Hero hero, AttackDef attackDef, bool isRegularHeroAttack) {
			HeroAttackInstance attack = HeroAttackInstance.GetNewAttack(GameController, this, hero, attackDef, isRegularHeroAttack);
			// The result is whatever the attack's Start returns. AttackDone runs when the attack
			// ends.
			return attack.Start(AttackDone);
		}

		/// <summary>
		/// Characters that are hidden by default are hidden again after every attack. Only a
		/// finished attack clears the active animation, which is dropped directly without calling
		/// Stop, and then returns to the normal state.
		/// </summary>
		private void AttackDone(bool finished, HeroAttackInstance attack) {
			if (!DefaultVisible) {
				ShouldBeVisible = false;
			}
			if (finished) {
				if (activeAnimation != null) {
					activeAnimation = null;
					if (OnAnimationChanged != null) {
						OnAnimationChanged();
					}
				}
					
				SetNormalGraphicState();
			}
		}

		public void StartAttackAnimation<T>(AnimationSequencesDef sequencesDef, HeroAttackInstance attack, MonsterTargetSource targets, double dmg, Action<bool> callback) where T : FormationCharacterAnimationAttack {
			ShouldBeVisible = true;
			// The slot is told to update even when ShouldBeVisible did not change. The new
			// animation is started before SetAnimation, so any different animation that is still
			// active is stopped after this one has begun.
			parentSlot.UpdateCharacterHeroShown(this);
			T animation = GetAnimation<T>(true);
			animation.Start(sequencesDef, attack, targets, dmg, callback);
			SetAnimation(animation);
		}
	}

	public class FormationCharacterAnimation {
		protected FormationCharacter character;
		protected bool active = false;
		private bool paused = false;
		protected Action<bool> doneCallback;
		protected CharacterTarget characterTarget;
		protected bool expectingHeroGraphicChange = false;
		private Drawable dustPuff;

		/// <summary>
		/// Each animation is tied to one character and owns its own CharacterTarget for that
		/// character.
		/// </summary>
		public FormationCharacterAnimation(FormationCharacter parentCharacter) {
			character = parentCharacter;
			characterTarget = new CharacterTarget(parentCharacter);
		}

		public bool Active {
			get {
				return active;
			}
		}

		public bool Paused {
			get {
				return paused;
			}
		}

		public bool ExpectingHeroGraphicChange {
			get {
				return expectingHeroGraphicChange;
			}
		}

		public virtual void Start() {
			expectingHeroGraphicChange = false;
			active = true;
		}

		public virtual void Pause() {			
			paused = true;
		}

		public virtual void Resume() {			
			paused = false;
		}

		public virtual void Stop() {
			active = false;
			Deactivate(false);
		}

		public virtual void Complete() {
			active = false;
			Deactivate(true);
		}

		protected virtual void Deactivate(bool finished) {
			// The callback is cleared before it is invoked, so it runs at most once. A callback
			// that starts the animation again can therefore set a new doneCallback without it
			// being wiped out.
			Action<bool> callback = doneCallback;
			doneCallback = null;
			if (callback != null) {
				callback(finished);
			}
		}

		public virtual void AddDustPuff() {
			// One dust drawable is created per animation and reused on every call. It is placed 20
			// units left of the character and removes itself from its parent when its animation
			// ends.
			if (dustPuff == null) {
				dustPuff = new Drawable();
			}

			BackgroundDef.GroundTypes groundType = character.GameController.Area.AreaLevel.AreaDef.BackgroundDef.GroundType;
			if (groundType == BackgroundDef.GroundTypes.Dirt) {
				dustPuff.LoadFromGraphicID(444, -1, -1);
			}
			else {
				dustPuff.LoadFromGraphicID(445, -1, -1);
			}
			dustPuff.X = character.X - 20;
			dustPuff.Y = character.Y;
			dustPuff.StopAtEnd = true;
			dustPuff.AnimationCompleted = d => {
				dustPuff.Parent.removeChild(dustPuff);
			};
			dustPuff.gotoAndPlay(0);

			character.CharacterLayer.addChild(dustPuff);
		}

		public virtual void Idle() {
			Drawable graphic = character.HeroGraphic;
			// Frame events left over from an earlier sequence are cleared so they do not fire
			// during idle.
			graphic.ClearFrameEvents();
			graphic.StopAtEnd = false;
			graphic.SetSequence(character.AniFrames.Idle);
			graphic.gotoAndPlay(0);
		}

		public void AddFrameEvents<T>(int sequence, Dictionary<int, T> frameItems, Action<T> callback) {
			// Each keyed frame gets its own handler. The item is copied per iteration, so each
			// handler passes on its own value.
			foreach (int frame in frameItems.Keys) {
				T item = frameItems[frame];
				character.HeroGraphic.SetFrameEvent(sequence, frame, d => {
					callback(item);
				});
			}
		}

		public void AddFrameEvents<T>(int sequence, Dictionary<string, T> frameItems, Action<T> callback) {
			foreach (string frame in frameItems.Keys) {
				AddFrameEvent(sequence, frame, frameItems[frame], callback);
			}
		}

		/// <summary>
		/// "start" runs the callback at once, if it is non-null. A number registers a frame event,
		/// with negative numbers counting back from the end: in a 10-frame sequence "-2" becomes
		/// frame 8 and "-15" is clamped to 0. Any other string is ignored.
		/// </summary>
		protected virtual void AddFrameEvent<T>(int sequence, string frame, T value, Action<T> callback) {
			int frameNum = 0;
			if (frame == "start") {
				if (callback != null) {
					callback(value);
				}
			}
			else if (Int32.TryParse(frame, out frameNum)) {
				if (frameNum < 0) {
					frameNum = Math.Max(0, character.HeroGraphic.GetSequenceLength(sequence) + frameNum);
				}
				AddFrameEvent(sequence, frameNum, value, callback);
			}
		}

		/// <summary>
		/// Unlike the string overload, this does not check callback for null before the frame
		/// fires.
		/// </summary>
		protected void AddFrameEvent<T>(int sequence, int frame, T value, Action<T> callback) {
			character.HeroGraphic.SetFrameEvent(sequence, frame, d => {
				callback(value);
			});
		}

		protected void ShakeScreen(int strenth, float time) {
			CrusadersGame.User.UserData.Instance.GameRef.GetGameScreen().ShakeScreen(strenth, time);
		}

		/// <summary>
		/// The base Pause and Resume only set the paused flag. These helpers are what actually stop
		/// and restart the hero sprite.
		/// </summary>
		protected virtual void PauseAnimation() {
			Drawable graphic = character.HeroGraphic;
			graphic.stop();
		}

		protected virtual void ResumeAnimation() {
			Drawable graphic = character.HeroGraphic;
			graphic.play();
		}
	}
}
