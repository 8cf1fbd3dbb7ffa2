/*
 * Plays a hero's ultimate sequence once and, when the animation deactivates, may apply a buff
 * built from the attack's animation data. The attack and callback are stored before base.Start,
 * and the end of the sequence calls Complete.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Formations.Character
{
	public class FormationCharacterAnimationNrakkUltimate : FormationCharacterAnimation
	{
		HeroAttackInstance heroAttack;

		public FormationCharacterAnimationNrakkUltimate(FormationCharacter parentCharacter) : base(parentCharacter)
		{

		}

		public void Start(AnimationSequencesDef sequence, HeroAttackInstance heroAttack, Action<bool> callback)
		{
			this.heroAttack = heroAttack;
			this.doneCallback = callback;
			
			base.Start();
			PlayWithCallback.Play(character.HeroGraphic, sequence.Ultimate, FinishedAnimation, UnityGameEngine.Display.Drawable.PlayMode.Forwards);
		}

		void FinishedAnimation(bool played)
		{
			Complete();
		}

		protected override void Deactivate(bool finished)
		{
			// expectingHeroGraphicChange is raised only while the buff is built and applied, and
			// is lowered before base.Deactivate runs.
			this.expectingHeroGraphicChange = true;
			// The buff is applied only when the animation data has nrakk_effect and the slot holds
			// a hero.
			if (heroAttack.AttackDef.AnimationInfo.AllData.ContainsKey("nrakk_effect") && character.ParentSlot.HasHero)
			{
				double mult = 1;
				if (heroAttack.Hero != null)
				{
					// The buff_nrakk_ultimate effect keys scale the buff multiplicatively,
					// starting from 1. With no Hero, the multiplier stays 1.
					mult = heroAttack.Hero.EffectKeys.GetEffectKeyValue("buff_nrakk_ultimate", null, mult, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(character.GameController));
				}
				
				// Show the buff icon
				EffectDef nrakkEffectDef = EffectDef.GetEffectDefFromJSONObject(heroAttack.AttackDef.AnimationInfo.AllData["nrakk_effect"]);
				Effects.Effect buffEffect = new Effects.Effect(character.GameController, heroAttack.Hero, nrakkEffectDef, heroAttack.Hero);
				buffEffect.RemoveOnFinish();
				buffEffect.Owner = heroAttack.Hero;
				buffEffect.SetStaticBonusMult(mult);
				buffEffect.CheckRequirementsAndApply();
			}
			this.expectingHeroGraphicChange = false;
			base.Deactivate(finished);
		}
	}
}
