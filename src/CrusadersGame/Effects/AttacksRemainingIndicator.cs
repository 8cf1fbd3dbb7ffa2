/*
 * Shows an attacks-remaining counter as an overlay graphic above one hero, tracking either a fixed
 * hero or whoever occupies a formation slot. The graphic id and the count both come from the
 * effect key's Data, and the overlay frame is the count minus one. With a slot target, AddEffect
 * subscribes to hero changes and moves the overlay to each new occupant. RemoveEffect unsubscribes
 * and removes the overlay.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
	public class AttacksRemainingIndicator : ActiveEffectKeyHandler
	{
		private EffectKey effectKey;
		
		private Hero.OverlayGraphic overlay;
		
		private FormationSlot slotTarget;
		private Hero heroTarget;
		
		private int graphicId;
		
		GraphicDef graphicDef;
		
		public void Init(FormationSlot slotTarget, EffectKey effectKey)
		{
			this.slotTarget = slotTarget;
			heroTarget = null;
			InitInternal(effectKey);
		}
		
		public void Init(Hero heroTarget, EffectKey effectKey)
		{
			slotTarget = null;
			this.heroTarget = heroTarget;
			InitInternal(effectKey);
		}
		
		private void InitInternal(EffectKey effectKey)
		{
			this.effectKey = effectKey;
			
			graphicId = SafeRead.Int(effectKey.Data, "attacks_remaining_graphic_id");
		}
		
		protected override void AddEffect()
		{
			if(slotTarget != null)
			{
				slotTarget.OnSlotHeroChange += HeroChanged;
				HeroChanged(slotTarget);
			}
			else if(heroTarget != null)
			{
				HeroSet();
			}
		}
		
		private void HeroChanged(FormationSlot slot)
		{
			ClearHero();
			
			// An empty slot leaves heroTarget null, so HeroSet adds no overlay.
			heroTarget = slot.GetHero();
			HeroSet();
		}
		
		private void ClearHero()
		{
			if(heroTarget != null)
			{
				HeroUnset();
				
				heroTarget = null;
			}
		}
		
		private void HeroSet()
		{
			if(heroTarget != null)
			{
				ClearGraphicDef();
				graphicDef = GraphicFactory.Instance.GetGraphicDefByID(graphicId);
				// When LoadStatus is None, Loaded reruns UpdateCount once loading finishes; the
				// overlay is added straight away in either case.
				if(graphicDef.LoadStatus == GraphicDef.LoadState.None)
				{
					graphicDef.OnLoaded += Loaded;
				}
				overlay = heroTarget.AddOverlayGraphic(new Hero.OverlaySource { Graphic = graphicDef, ShowFlags = Hero.OverlayShowFlags.Hero }, 0, -70);
				
				UpdateCount();
			}
		}
		
		private void Loaded(GraphicDef def)
		{
			def.OnLoaded -= Loaded;
			// A def that a later HeroSet has replaced is ignored after unsubscribing.
			if(def == graphicDef)
			{
				UpdateCount();
			}
		}
		
		public void UpdateCount()
		{
			if(heroTarget != null && overlay != null)
			{
				// attacks_remaining 3 shows frame 2.
				overlay.Frame = SafeRead.Int(effectKey.Data, "attacks_remaining") - 1;
				heroTarget.OverlayUpdated(overlay);
			}
		}
		
		private void HeroUnset()
		{
			if(heroTarget != null && overlay != null)
			{
				heroTarget.RemoveOverlayGraphic(overlay);
				overlay = null;
			}
			
			ClearGraphicDef();
		}
		
		private void ClearGraphicDef()
		{
			if(graphicDef != null)
			{
				graphicDef.OnLoaded -= Loaded;
				graphicDef = null;
			}
		}
		
		protected override void RemoveEffect()
		{
			if(slotTarget != null)
			{
				slotTarget.OnSlotHeroChange -= HeroChanged;
				ClearHero();
			}
			else if(heroTarget != null)
			{
				HeroUnset();
			}
		}
	}
}
