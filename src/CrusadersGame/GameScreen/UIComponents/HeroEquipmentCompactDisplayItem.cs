/*
 * Draws one small equipment slot: a box sprite whose sequence frame comes from the loot's gild and
 * rarity, or frame 0, 0 with an empty-slot icon on top when there is no loot. Mouse enter and exit
 * on the inner box are re-raised through the public delegates with the item itself as argument, so
 * listeners can match the item instead of the inner box.
 */
using System;

using CrusadersGame.Defs;

using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.UIComponents
{
	public class HeroEquipmentCompactDisplayItem : Drawable
	{
		public LootDef Loot;
		protected Drawable box = new Drawable("BottomBar_TinyEquipBox");
		private UniformScaledGraphic heroEquipmentNoItem = new UniformScaledGraphic("MiniHeroEquipmentBoxNoItemIcon", 128, 128);
	
		//default size
		private const int bgWidth = 14;
		private const int bgHeight = 15;

		public System.Action<Drawable> MouseEnter;
		public System.Action<Drawable> MouseExit;

		public HeroEquipmentCompactDisplayItem()
		{
			box.NineRect = Drawable.DefaultNineRect;

			box.Events.MouseEnter += MouseEnterInternal;
			box.Events.MouseExit  += MouseExitInternal;
		
			addChild(box);
		}
		
		public int BGWidth { get { return (int)box.Width; } }
		
		public virtual void Init(LootDef def = null)
		{
			Loot = def;
			
			// The placeholder is always detached first so repeated Init calls never stack it; it
			// is re-added only for null loot.
			heroEquipmentNoItem.RemoveFromParent();
			
			if(def == null)
			{
				box.SetSequence(0,0,true);
				addChild(heroEquipmentNoItem);

				return;
			}
			
			box.SetSequence((int)def.Gild, (int)def.RarityValue, true);
		}
		
		private void MouseEnterInternal(Drawable d)
		{
			if(MouseEnter != null)
				MouseEnter(this);
		}
		private void MouseExitInternal(Drawable d)
		{
			if(MouseExit != null)
				MouseExit(this);
		}
		
		/// <summary>
		/// The box is 14×15 times the scale, and the placeholder is inset 3 pixels on each side. At
		/// scale 2 the box is 28×30 and the icon 22×24.
		/// </summary>
		public virtual void Layout(float width, float height, float scale)
		{
			box.Width = bgWidth * scale;
			box.Height = bgHeight * scale;
			
			heroEquipmentNoItem.X = 3;
			heroEquipmentNoItem.Y = 3;

			heroEquipmentNoItem.SetSize((int)box.Width - 6, (int)box.Height - 6, 1, false);
		}
		
	}
}
