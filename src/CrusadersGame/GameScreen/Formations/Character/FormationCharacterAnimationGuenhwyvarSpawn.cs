/*
 * Plays a hero's attack sequence once. When that sequence fires the spawn_guenhwyvar visual
 * effect, the slot's companion is placed beside the slot and sent leaping off the right edge of
 * the screen. Two flags gate completion, in either order: the hero's sequence must end, and the
 * companion's leap must report back or be skipped because there is no companion with a graphic.
 * Only then does CheckFinished call Complete. The companion's earlier visibility is saved at spawn
 * and put back on deactivation.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Formations.Character
{
	public class FormationCharacterAnimationGuenhwyvarSpawn : FormationCharacterAnimationAttack
	{
		/// <summary>
		/// Set when the hero's attack sequence ends; it is one of the two conditions CheckFinished
		/// waits for.
		/// </summary>
		bool animationDone;
		bool companionSpawned;
		bool companionWasVisible;
		public FormationCharacterAnimationGuenhwyvarSpawn(FormationCharacter parentChar) : base(parentChar)
		{

		}

		public override void Start(AnimationSequencesDef sequencesDef, HeroAttackInstance attack, MonsterTargetSource targetSource, double dmg, Action<bool> completeCallback)
		{
			// Both flags are reset after base.Start, so a reused instance waits for both events
			// again.
			base.Start(sequencesDef, attack, targetSource, dmg, completeCallback);
			animationDone = false;
			companionSpawned = false;

			PlayAnimation();
		}

		protected void PlayAnimation()
		{
			DoAnimationSequence(attackDef.AnimationInfo.GetAttackFrameSequence(0, false), (AttackDef.AttackFrameSequence attackSequence) =>
			{
				AttackAnimationSequenceComplete(attackSequence);
			}, false);
		}

		protected override void AttackAnimationSequenceComplete(AttackDef.AttackFrameSequence attackSequence)
		{
			animationDone = true;
			character.HeroGraphic.SetSequence(sequencesDef.Idle, 0, false);
			character.HeroGraphic.gotoAndStop(0);
			CheckFinished();
		}

		protected override void ApplyVisualEffect(string effectName, Dictionary<string, object> visualEffectDetails)
		{
			// Any other effect name passes through to the base handling. With no companion to
			// animate, the spawn counts as done at once, so the attack can still finish.
			if (effectName == "spawn_guenhwyvar")
			{
				if (!SpawnCompanion())
				{
					CompleteSpawn(true);
				}
			}
			else
			{
				base.ApplyVisualEffect(effectName, visualEffectDetails);
			}
		}

		private bool SpawnCompanion()
		{
			FormationCharacter companion = character.ParentSlot.Companion;
			if (companion != null && companion.HasGraphic)
			{
				companionWasVisible = companion.ShouldBeVisible;
				// The companion is placed at the slot's base position, shifted by offset_x and
				// offset_y from the attack's animation data.
				companion.X = character.ParentSlot.SlotBasePosition.x + (float)SafeRead.Double(attackDef.AnimationInfo.AllData, "offset_x");
				companion.Y = character.ParentSlot.SlotBasePosition.y + (float)SafeRead.Double(attackDef.AnimationInfo.AllData, "offset_y");
				companion.ShouldBeVisible = true;

				var anim = companion.GetAnimation<FormationCharacterAnimationLeap>(true);
				companion.SetAnimation(anim);
				CrusadersGameScreen gameScreen = companion.ParentSlot.ParentFormation.GameController.GameScreen;
				// The leap aims 150 pixels past the right screen edge, at the companion graphic's
				// current height converted into character-layer coordinates. It moves at speed
				// 3000, plays sequence 0 once then sequence 2, starts after a 0.5 delay, and
				// reports to CompleteSpawn.
				anim.Start(new UnityEngine.Vector2(GameSettings.ScreenWidth + 150, (float)gameScreen.CharacterLayer.GlobalToLocal(companion.HeroGraphic.LocalToGlobal(new VectorD())).y), 3000, 0, CompleteSpawn, false, 2, 0.5f);

				return true;
			}
			return false;
		}

		private void CompleteSpawn(bool finished)
		{
			// A leap that finishes after this animation is no longer active changes nothing.
			if (active)
			{
				companionSpawned = true;
				CheckFinished();
			}
		}

		private void CheckFinished()
		{
			if (animationDone && companionSpawned)
			{
				character.HeroGraphic.SetSequence(sequencesDef.Idle, 0, false);
				character.HeroGraphic.gotoAndPlay(0);
				character.HeroGraphic.StopAtEnd = false;
				Complete();
			}
		}

		protected override void Deactivate(bool finished)
		{
			character.HeroGraphic.AnimationCompleted = null;
			character.HeroGraphic.SetSequence(sequencesDef.Idle, 0, false);
			character.HeroGraphic.gotoAndStop(0);
			FormationCharacter companion = character.ParentSlot.Companion;
			if (companion != null && companion.HasGraphic)
			{
				// Restores the visibility saved in SpawnCompanion.
				companion.ShouldBeVisible = companionWasVisible;
			}
			base.Deactivate(finished);
		}

		public override void Stop()
		{
			character.HeroGraphic.SetSequence(sequencesDef.Idle, 0, false);
			character.HeroGraphic.gotoAndStop(0);
			base.Stop();
			// Stopping before the spawn effect fired still starts the companion's leap.
			if (!companionSpawned)
			{
				SpawnCompanion();
			}
		}

		public override void Pause()
		{
			base.Pause();
			character.HeroGraphic.stop();
		}

		public override void Resume()
		{
			base.Resume();
			character.HeroGraphic.play(UnityGameEngine.Display.Drawable.PlayMode.Forwards);
		}
	}
}
