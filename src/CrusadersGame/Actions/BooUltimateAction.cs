/*
 * Runs a companion's ultimate attack. The attack only starts when the source hero is fielded and
 * its slot's companion has a graphic; the companion then gets a jump-attack animation, which calls
 * back into StartAttack, EndAttack and Finish as it moves between monsters. Each StartAttack
 * applies a timed effect to the struck monster, counts down the remaining targets, and arms a
 * timer that asks the animation for a new enemy. If the target deactivates first, a new enemy is
 * requested at once. When the companion's jump back completes, its visibility is restored and any
 * attack animation running on the slot's hero is interrupted.
 */
using System.Collections.Generic;

using UnityGameEngine.Core;
using UnityGameEngine.Utilities;

using UnityEngine;
using UnityGameEngine.Display;
using CrusadersGame.GameScreen.Formations.Character;
using CrusadersGame.GameScreen;
using CrusadersGame.Effects;
using CrusadersGame.Defs;

namespace CrusadersGame.Actions
{
    public class BooUltimateAction : GameAction
    {
        private EffectDef effectDef;
        private Hero source;
        private int numEnemiesLeft;
        private double attackTime;
        private SimpleTimer attackTimer = new SimpleTimer();
        private double damageIncrease;
        private double procTime;

        private FormationCharacter companion;
        private FormationCharacterAnimationBooAttack anim;
        private bool wasVisibleAtStart;

        private CrusadersGameController controller;
        private Monster lastTarget;

        private bool stoppedAlready;

        public BooUltimateAction(string effectString, Hero source, int numEnemies, double attackTime, double damageIncrease, double procTime)
        {
            // The damage increase is appended to the effect string after a comma, formatted with
            // the invariant culture so the decimal separator is always a dot. For example, "foo"
            // with 25.5 becomes "foo,25.5".
            this.effectDef = EffectDef.GetEffectDefFromString(effectString + "," + damageIncrease.ToString(System.Globalization.CultureInfo.InvariantCulture), new Dictionary<string, object>() { { "active_graphic_id", 664 } });
            this.source = source;
            this.numEnemiesLeft = numEnemies;
            this.attackTime = attackTime;
            this.damageIncrease = damageIncrease;
            this.procTime = procTime;
        }

        public bool Execute(CrusadersGameController controller)
        {
            this.controller = controller;
            companion = null;
            // When the hero is benched or has no drawable companion, nothing is started and false
            // is returned.
            if (!source.Benched && source.Slot.Companion != null && source.Slot.Companion.HasGraphic)
            {
                companion = source.Slot.Companion;
                anim = new FormationCharacterAnimationBooAttack(companion);
                anim.FinishedCallback = FinishedJumpBack;
                companion.SetAnimation(anim);

                anim.Start(StartAttack, EndAttack, Finish);

                // The visibility is recorded before it is forced on, so FinishedJumpBack can put
                // it back the way it was.
                wasVisibleAtStart = companion.ShouldBeVisible;

                companion.ShouldBeVisible = true;
                return true;
            }
            return false;
        }

        private void StartAttack(Monster m)
        {
            // The count drops once for each monster struck, and EndAttack stops the ultimate when
            // it reaches zero.
            numEnemiesLeft--;

            // Stopping the previous timer leaves at most one pending NextEnemy call, even if the
            // animation moves on early.
            attackTimer.Stop();

            Effect effect = new Effect(controller, source, effectDef, m);
            effect.SetEffectTime((float)procTime);
            effect.SetEffectTimeStack(EffectKeyDef.EffectKeyTimeStacking.None);
            effect.RequiresActiveOwner = false;
            effect.RemoveOnFinish();
            effect.CheckRequirementsAndApply();

            // If the target survives attackTime seconds, the timer asks the animation for the next
            // enemy.
            attackTimer.Start((float)attackTime, NextEnemy);

            // The handler is removed again in both TargetDeactivated and EndAttack, so a monster
            // never carries a stale subscription into a later attack.
            m.OnDeactivate += TargetDeactivated;
            lastTarget = m;
        }

        private void TargetDeactivated(Monster m)
        {
            m.OnDeactivate -= TargetDeactivated;
            NextEnemy();
        }

        private void NextEnemy()
        {
            anim.PickNewEnemy();
        }

        private void EndAttack(Monster m, bool cancelled)
        {
            m.OnDeactivate -= TargetDeactivated;

            // The ultimate finishes when the count is used up or the animation reports a cancel.
            // With numEnemies 3, the third StartAttack leaves 0, so the EndAttack that follows
            // calls Finish.
            if (numEnemiesLeft == 0 || cancelled)
                Finish();
        }

        private void Finish()
        {
            // Finish can be reached from the animation and from EndAttack; this flag makes every
            // call after the first do nothing.
            if (stoppedAlready)
                return;

            stoppedAlready = true;

            attackTimer.Stop();
            if (companion != null)
                anim.Finish();
        }

        private void FinishedJumpBack()
        {
            // If the slot's hero is in the middle of an attack sequence when the companion lands
            // back, that sequence is interrupted before visibility is restored.
            if (companion.ParentSlot.HeroGraphic.IsAttacking &&
                companion.ParentSlot.HeroGraphic.ActiveAnimation is FormationCharacterAnimationAttack)
            {
                FormationCharacterAnimationAttack an = (FormationCharacterAnimationAttack)companion.ParentSlot.HeroGraphic.ActiveAnimation;
                an.InterruptSequence();
            }

            companion.ShouldBeVisible = wasVisibleAtStart;
        }
    }
}
