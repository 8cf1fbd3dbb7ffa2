/*
 * Shows a temporary message when click damage changes, giving the change as an amount and as a
 * percentage of a stored baseline. Init sets the baseline. SpellDamageChanged shows the text and
 * arms a timer whose callback fades the text out. The baseline only catches up when that fade
 * finishes, so every change that arrives while the message is up is measured from the same
 * starting value.
 */
using System;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;

namespace CrusadersGame.Dialogs
{
	public class ConsoleSpellDamageMessage : Drawable
	{
		private ConsoleCountingText spellDamageText = new ConsoleCountingText ();

		private SimpleTimer fadeTimer = new SimpleTimer ();
		private SimpleTween fadeTween = new SimpleTween ();

		private double spellDamage;
		private double newSpellDamage;

		private bool enabled = true;

		public ConsoleSpellDamageMessage ()
		{
			addChild (spellDamageText);
			spellDamageText.TextAreaWidth = GameSettings.ScreenWidth;
		}

		/// <summary>
		/// True while the hide delay is counting down or the fade tween is running.
		/// </summary>
		public bool Active
		{
			get { return fadeTimer.Active || fadeTween.Active; }
		}
		public bool Enabled
		{
			get { return enabled; }
			set { enabled = value; }
		}

		public void Init(ActiveCampaignData activeCampaignData)
		{
			spellDamage = activeCampaignData.ClickDamage;
		}

		public void SpellDamageChanged (ActiveCampaignData activeCampaignData)
		{
			// While disabled, the baseline keeps tracking the current value, so after re-enabling
			// the next change is compared against the latest damage rather than an old one.
			if (!Enabled) {
				spellDamage = activeCampaignData.ClickDamage;
				return;
			}

			newSpellDamage = activeCampaignData.ClickDamage;

			if (fadeTween.Active) {
				fadeTween.Stop ();
			}

			spellDamageText.Alpha = 1f;
			bool increase = (newSpellDamage >= spellDamage);
			// The change is a percentage of the baseline, rounded to one decimal: 100 to 150 gives
			// 50, and 200 to 150 gives -25.
			double damagePercent = ((newSpellDamage/spellDamage) * 100) - 100;
			damagePercent = Math.Round(damagePercent, 1);
			spellDamageText.Prefix = "Spell Damage " + (increase? "Increased" : "Decreased") +  " by ";
			spellDamageText.SetValues (newSpellDamage - spellDamage, damagePercent, true, "Tiamat36", "center");

			float delay = 5;
			// An unchanged value starts the fade at once instead of holding the message for five
			// seconds.
			if (newSpellDamage - spellDamage == 0) {
				delay = 0;
			}
			fadeTimer.Start (delay, () => {
				fade(activeCampaignData);

			});

		}

		private void fade (ActiveCampaignData activeCampaignData)
		{
			fadeTween.Init ((float a) => {
				spellDamageText.Alpha = a;
			}, SimpleTween.EaseLinear, 1, 0, 1);

			fadeTween.OnFinish = () => {
				spellDamage = activeCampaignData.ClickDamage;
				spellDamageText.SetValues (0, 0, false);
				spellDamageText.SetValues (0, 0, true);
			};
		}
	}
}
