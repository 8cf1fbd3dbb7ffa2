/*
 * Greys out the graphic of the formation slot a hero occupies and keeps doing so as the hero
 * moves. Start subscribes to slot changes and checks the slot. On each change, the previous slot
 * gets back the greyscale value it had, and the new slot, if any, has its value saved and is
 * greyed. A benched hero, or an uninitialised controller, leaves no slot greyed. Stop unsubscribes
 * and restores the saved value.
 */
namespace CrusadersGame.GameScreen.VisualEffects
{
	public class EffectGreyscale : EffectKeyVisual
	{
		private CrusadersGameController controller;
		private bool oldGreyscale;
		FormationSlot lastSlot;
		Hero hero;

		public EffectGreyscale(CrusadersGameController controller)
		{
			this.controller = controller;
		}

		public override void Start(Hero hero)
		{
			this.hero = hero;
			lastSlot = null;
			controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged += HeroSlotChanged;
			CheckHeroSlot();
		}

		private void CheckHeroSlot()
		{
			if (!controller.IsInited)
			{
				ClearLastSlot();
				return;
			}
			var slot = hero.Benched ? null : hero.Slot;
			if (slot != lastSlot)
			{
				ClearLastSlot();
				lastSlot = slot;
				if (slot != null)
				{
					oldGreyscale = slot.HeroGraphic.HeroGraphic.Greyscale;
					slot.HeroGraphic.HeroGraphic.Greyscale = true;
				}
			}
		}

		private void ClearLastSlot()
		{
			if (lastSlot != null)
			{
				lastSlot.HeroGraphic.HeroGraphic.Greyscale = oldGreyscale;
				lastSlot = null;
			}
		}

		void HeroSlotChanged(ActiveCampaignData e, Hero h)
		{
			if (hero == h)
			{
				CheckHeroSlot();
			}
		}

		public override void Stop()
		{
			controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged -= HeroSlotChanged;
			hero = null;
			ClearLastSlot();
		}
	}
}
