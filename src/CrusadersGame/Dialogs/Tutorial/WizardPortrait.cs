/*
 * Draws the wizard portrait over a circle and gives it a breathing animation. Breathing in and
 * breathing out each start the other when they finish, so the loop runs until StopBreathing. Each
 * step moves vertices 0 and 3 of the wizard sprite up to 3 units from the height read at
 * construction.
 */
using UnityEngine;
using CrusadersGame.GameUtils;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
namespace CrusadersGame.Dialogs.Tutorial
{
    public class WizardPortrait : Drawable
    {
        private Drawable wizard = new Drawable("ProTipPortraitWizard");
        private Drawable wizardBackgroundCircle = new Drawable("ProTipPortraitCircle");

        private SimpleTween wizardBreath = new SimpleTween();
        private float wizardHeightChange = 3.0f;
        private float meshY;

        public WizardPortrait()
        {
            Vector3[] v = this.wizard.GetSprite().GetVertices();
            // The baseline height, read once, so each step sets an absolute offset and does not
            // add up drift.
            meshY = v[ 0 ].y;
            this.addChild(wizardBackgroundCircle);
            this.addChild(wizard);
        }

        public void wizardAnimationBreathIn()
        {
            this.wizardBreath.Init(this.WizardBreathingAdjustments, SimpleTween.EaseLinear, 0, wizardHeightChange, 1.0f);
            this.wizardBreath.OnFinish += this.wizardAnimationBreathOut;
        }

        public void wizardAnimationBreathOut()
        {
            this.wizardBreath.Init(this.WizardBreathingAdjustments, SimpleTween.QuadEaseIn, wizardHeightChange, 0, 1.0f);
            this.wizardBreath.OnFinish += this.wizardAnimationBreathIn;
        }

        private void WizardBreathingAdjustments(float diff)
        {
            Vector3[ ] tVertices1 = wizard.GetSprite().GetVertices();
            // Only vertices 0 and 3 move; the others stay put, which stretches the sprite instead
            // of moving it.
            tVertices1 [0].y   = meshY + diff;
            tVertices1 [3].y   = meshY + diff;
            wizard.GetSprite().SetVertices(tVertices1);
        }

        public void StopBreathing()
        {
            this.wizardBreath.Stop();
        }
    }
}
