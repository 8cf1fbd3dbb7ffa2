/*
 * Shows a small 55×56 "Free Buff!" badge with an icon box, a glow and a caption. Init moves a
 * transparent hit zone into the badge's grandparent, so it needs the badge already placed two
 * levels deep. Hovering that zone adds a FreeBuffDisplay card to the badge's parent, just to its
 * left, and leaving the zone removes it. SetMouseZonePosition places the zone in the grandparent's
 * coordinates, and Clear detaches it again.
 */
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Shop
{
	public class FreeBuffNotification : Drawable
	{
		protected Drawable iconBox = new Drawable("UI_Inventory_ItemBox");

		protected UniformScaledGraphic icon = new UniformScaledGraphic(48, 48);

		protected DropShadowText topText = new DropShadowText();

		protected DropShadowText bottomText = new DropShadowText();

		/// <summary>
		/// Transparent area that receives the hover events for the badge. The visible children have
		/// mouse input switched off, so they do not catch the cursor first.
		/// </summary>
		protected Drawable mouseZone = new Drawable();

		protected Drawable glow = new Drawable("RadialGlow");

		private BuffDef buff;

		/// <summary>
		/// Hover card, built once here and filled by Init.
		/// </summary>
		private FreeBuffDisplay buffDisplay = new FreeBuffDisplay();

		private const int iconSize = 48;

		public readonly int BoxWidth;

		public readonly int BoxHeight;

		private float glowOriginalWidth;

		public FreeBuffNotification()
		{
			this.iconBox.NineRect = Drawable.DefaultNineRect;
			this.addChild(this.glow);
			this.addChild(this.iconBox);
			this.addChild(this.icon);
			this.addChild(this.topText);
			this.addChild(this.mouseZone);
			this.BoxWidth = 55;
			this.BoxHeight = 56;
			// Stores the glow's unscaled width before any scaling, so Init can compute the scale
			// from the original size.
			this.glowOriginalWidth = this.glow.Width;
			this.iconBox.MouseEnabled = false;
			this.glow.MouseEnabled = false;
			this.icon.MouseEnabled = false;
			this.topText.MouseEnabled = false;
			this.bottomText.MouseEnabled = false;
			this.mouseZone.Events.MouseEnter += this.OnMouseEnter;
			this.mouseZone.Events.MouseExit += this.OnMouseExit;
		}

		public void Clear()
		{
			this.mouseZone.RemoveFromParent();
		}

		public void SetMouseZonePosition(int x, int y)
		{
			this.mouseZone.X = x;
			this.mouseZone.Y = y;
		}

		public void Init(BuffDef buff)
		{
			this.buff = buff;
			this.buffDisplay.Init(buff);
			this.iconBox.Width = this.BoxWidth;
			this.iconBox.Height = this.BoxHeight;
			// The box gives the zone the badge's 55×56 size. Alpha 0 then hides the red fill.
			this.mouseZone.GetSprite().SetAsBox(this.BoxWidth, this.BoxHeight, Color.red, Color.red);
			this.mouseZone.Alpha = 0f;
			// From here on the zone belongs to the grandparent. Its position comes from
			// SetMouseZonePosition, not from this badge.
			this.Parent.Parent.addChild(this.mouseZone);
			this.topText.SetText("Free Buff!", "Tiamat14", "left", 1f);
			// Centres the caption over the box and puts its bottom on the box's top edge.
			this.topText.X = this.iconBox.X + (this.BoxWidth - this.topText.TextWidth) / 2f;
			this.topText.Y = this.iconBox.Y - this.topText.TextHeight;
			this.bottomText.SetText("With Purchase", "Tiamat10", "left", 1f);
			this.bottomText.X = this.iconBox.X + (this.BoxWidth - this.bottomText.TextWidth) / 2f;
			this.bottomText.Y = this.iconBox.Y + this.BoxHeight;
			this.icon.SetGraphicByID(buff.Graphic, 1);
			this.icon.Contents.MouseEnabled = false;
			this.icon.X = this.iconBox.X + 3f;
			this.icon.Y = this.iconBox.Y + 3f;
			// The glow spans the box width plus 30, which is 85 px. It is placed at the box
			// middle, (27, 28) by integer division.
			this.glow.ScaleX = this.glow.ScaleY = (this.BoxWidth + 30) / this.glowOriginalWidth;
			this.glow.X = this.BoxWidth / 2;
			this.glow.Y = this.BoxHeight / 2;
		}

		public void OnMouseEnter(Drawable d)
		{
			this.ShowCardToolTip();
		}

		public void OnMouseExit(Drawable d)
		{
			this.HideCardToolTip();
		}

		private void ShowCardToolTip()
		{
			// Without a parent there is no container to hold the card, so hovering does nothing.
			if (this.HasParent)
			{
				this.parent.addChild(this.buffDisplay);
				// Aligns the card's top with the badge and leaves a 10 px gap to its left. Both
				// positions are in the parent's coordinates.
				this.buffDisplay.X = this.X - this.buffDisplay.Width - 10f;
				this.buffDisplay.Y = this.Y;
			}
		}

		private void HideCardToolTip()
		{
			if (this.HasParent)
			{
				this.parent.removeChild(this.buffDisplay);
			}
		}
	}
}
