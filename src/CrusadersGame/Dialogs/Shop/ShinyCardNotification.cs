/*
 * Shows a shop badge for how many shiny cards a chest pack guarantees. It has an icon box with a
 * glow, a fixed icon graphic, a "Shiny!" or "Shinies!" caption, and a large shadowed "xN" count.
 * As in FreeBuffNotification, a transparent zone receives the hover events, but here it stays a
 * child of the badge. Hovering shows a ColoredGameToolTip on the dialog UI layer below the box,
 * and leaving hides it.
 */
using CrusadersGame.GameScreen.UIComponents;
using UnityEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Shop
{
	public class ShinyCardNotification : Drawable
	{
		protected Drawable iconBox = new Drawable("UI_Inventory_ItemBox");

		protected UniformScaledGraphic icon = new UniformScaledGraphic(48, 48);

		protected DropShadowText topText = new DropShadowText();

		protected Drawable shinyCountText = new Drawable();

		protected Drawable shinyCountTextShadow = new Drawable();

		protected Drawable mouseZone = new Drawable();

		protected Drawable glow = new Drawable("RadialGlow");

		private int count;

		private const int iconSize = 48;

		public readonly int BoxWidth;

		public readonly int BoxHeight;

		private float glowOriginalWidth;

		/// <summary>
		/// Tooltip data and tooltip are created once and rebuilt on each hover with the current
		/// count.
		/// </summary>
		private ToolTipData toolTipData = new ToolTipData(null);

		private ColoredGameToolTip coloredGameToolTip = new ColoredGameToolTip();

		public ShinyCardNotification()
		{
			this.iconBox.NineRect = Drawable.DefaultNineRect;
			this.addChild(this.glow);
			this.addChild(this.iconBox);
			this.addChild(this.icon);
			this.addChild(this.topText);
			this.addChild(this.shinyCountTextShadow);
			this.addChild(this.shinyCountText);
			this.addChild(this.mouseZone);
			this.BoxWidth = 55;
			this.BoxHeight = 56;
			this.glowOriginalWidth = this.glow.Width;
			this.iconBox.MouseEnabled = false;
			this.glow.MouseEnabled = false;
			this.icon.MouseEnabled = false;
			this.topText.MouseEnabled = false;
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

		public void Init(int count)
		{
			this.count = count;
			this.iconBox.Width = this.BoxWidth;
			this.iconBox.Height = this.BoxHeight;
			this.mouseZone.GetSprite().SetAsBox(this.BoxWidth, this.BoxHeight, Color.red, Color.red);
			this.mouseZone.Alpha = 0f;
			// The count spans the box width and is centred by its "center" alignment. Its shadow
			// uses the same width, offset by 1 px.
			this.shinyCountText.TextAreaWidth = this.BoxWidth;
			this.shinyCountText.Y = 12f;
			this.shinyCountText.SetText("x" + count, "Tiamat26", "center", 1f);
			this.shinyCountTextShadow.Tint = Color.black;
			this.shinyCountTextShadow.TextAreaWidth = this.BoxWidth;
			this.shinyCountTextShadow.Y = this.shinyCountText.Y + 1f;
			this.shinyCountTextShadow.X = this.shinyCountText.X + 1f;
			this.shinyCountTextShadow.SetText("x" + count, "Tiamat26", "center", 1f);
			// The caption is singular for counts of 0 or 1. The tooltip uses "card" only for
			// exactly 1, so a count of 0 shows "Shiny!" with "0 shiny cards".
			this.topText.SetText((count <= 1) ? "Shiny!" : "Shinies!", "Tiamat14", "left", 1f);
			this.topText.X = this.iconBox.X + (this.BoxWidth - this.topText.TextWidth) / 2f;
			this.topText.Y = this.iconBox.Y - this.topText.TextHeight;
			// The same icon graphic is used for every count.
			this.icon.SetGraphicByID(2274, 1);
			this.icon.Contents.MouseEnabled = false;
			this.icon.X = this.iconBox.X + 3f;
			this.icon.Y = this.iconBox.Y + 3f;
			this.glow.ScaleX = this.glow.ScaleY = (this.BoxWidth + 30) / this.glowOriginalWidth;
			this.glow.X = this.BoxWidth / 2;
			this.glow.Y = this.BoxHeight / 2;
		}

		public void OnMouseEnter(Drawable d)
		{
			this.ShowToolTip();
		}

		public void OnMouseExit(Drawable d)
		{
			this.HideToolTip();
		}

		private void ShowToolTip()
		{
			// For example, count 3 gives "This pack of chests is guaranteed to contain 3 shiny
			// cards!".
			this.toolTipData.BuildFromItemListDescription("This pack of chests is guaranteed to contain " + this.count + " shiny card" + ((this.count != 1) ? "s" : string.Empty) + "!", null);
			this.coloredGameToolTip.Init(this.toolTipData, null, true);
			this.coloredGameToolTip.SetBackground("BGThin");
			this.coloredGameToolTip.SetArrow(true, "ToolTip_AboveArrow");
			// Anchors the tooltip at the box's horizontal centre, 10 px above its bottom, in
			// screen coordinates. For example, a 55×56 box at screen (100,200) gives the anchor
			// (127,246).
			this.coloredGameToolTip.Show(DialogManager.Instance.GetUILayer(), this.iconBox.ScreenX + (int)(0.5f * this.iconBox.Width), this.iconBox.ScreenY + (int)this.iconBox.Height - 10, ColoredGameToolTip.Position.Below);
			this.coloredGameToolTip.MouseChildren = false;
			this.coloredGameToolTip.MouseEnabled = false;
		}

		private void HideToolTip()
		{
			this.coloredGameToolTip.Hide();
		}
	}
}
