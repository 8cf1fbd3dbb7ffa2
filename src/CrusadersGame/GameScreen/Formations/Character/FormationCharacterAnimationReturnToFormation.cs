/*
 * Jumps the character from wherever it is back to its default formation position, then idles and
 * completes. Pause and Resume stop and replay the hero graphic alongside the base behaviour.
 */
using System;
using UnityEngine;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.Formations.Character
{
	public class FormationCharacterAnimationReturnToFormation : FormationCharacterAnimationAttack
	{

		// ===============================================================================
		// Methods: Construction
		// ===============================================================================
		public FormationCharacterAnimationReturnToFormation(FormationCharacter parentChar)
			: base(parentChar)
		{
		}

		// ===============================================================================
		// Methods: FormationCharacterAnimation
		// ===============================================================================
		public override void Start(AnimationSequencesDef sequencesDef, HeroAttackInstance attack, MonsterTargetSource targetSource, double dmg, Action<bool> completeCallback)
		{
			base.Start(sequencesDef, attack, targetSource, dmg, completeCallback);
			// The jump uses the same arguments as the ranged attack's jump back. JumpBackComplete
			// must idle the hero before Complete so the character is left standing.
			JumpTo(character.DefaultPosition, 10000, 100, false, JumpBackComplete);
		}

		public void JumpBackComplete()
		{
			Idle();
			Complete();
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
