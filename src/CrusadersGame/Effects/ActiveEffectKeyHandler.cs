/*
 * Base for effects that switch an ongoing behavior on and off. Setup stores the controller and its
 * campaign data for subclasses to use, so it must run before Add. Add and Remove call the subclass
 * hooks only when the state changes, so repeated calls do nothing.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	public abstract class ActiveEffectKeyHandler
	{
		protected CrusadersGameController controller;
		protected ActiveCampaignData activeCampaign;
		
		private bool active = false;
		
		public void Setup(CrusadersGameController controller)
		{
			this.controller = controller;
			this.activeCampaign = controller.ActiveCampaignData;
		}
		
		public bool Active { get { return active; } }
		
		public void Add()
		{
			if(active) return;
			AddEffect();
			active = true;
		}
		
		public void Remove()
		{
			if(!active) return;
			RemoveEffect();
			active = false;
		}
		
		protected abstract void AddEffect();
		protected abstract void RemoveEffect();
		
		public virtual void UpdateEffectAmount(double amount) {}
	}
}
