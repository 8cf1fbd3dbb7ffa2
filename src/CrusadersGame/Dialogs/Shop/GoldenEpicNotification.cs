/*
 * Shows a shop badge for a golden epic bonus: a container graphic with a centred card icon. For
 * any language other than ID 1 it also lays yellow text with a 1 px black shadow over the
 * container's top and bottom edges. Init takes a ShopBonusLootCard, lays it out and copies its
 * icon. Hovering or clicking the background then adds a half-transparent, screen-sized black
 * backdrop and that card to the parent. The card stays up until the next mouse-down anywhere,
 * which GlobalHide receives through MouseUpdater.
 */
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Shop
{
	public class GoldenEpicNotification : Drawable
	{
		protected Drawable bg = new Drawable("UIPhone_GoldenEpicStoreContainer");

		protected Drawable textOverlay = new Drawable("UIPhone_GoldenEpicStoreContainerText");

		protected Drawable textOverlayBot = new Drawable();

		protected Drawable textOverlayShadow = new Drawable();

		protected Drawable textOverlayBotShadow = new Drawable();

		protected Drawable blackBackdrop = new Drawable();

		protected UniformScaledGraphic icon;

		private ShopBonusLootCard displayCard;

		public GoldenEpicNotification()
		{
			this.icon = new UniformScaledGraphic(null, 64, 64, 1.4f);
			this.addChild(this.bg);
			this.addChild(this.icon);
			this.icon.MouseEnabled = false;
			this.textOverlay.MouseEnabled = false;
			this.textOverlayBot.MouseEnabled = false;
			// Language 1 adds only the textOverlay drawable. Every other language also sets
			// localized text on it and adds a second line plus shadows for both lines.
			if (GameSettings.LanguageID != 1)
			{
				this.textOverlay.Tint = Color.yellow;
				this.textOverlayBot.Tint = Color.yellow;
				this.textOverlayShadow.Tint = Color.black;
				this.textOverlayBotShadow.Tint = Color.black;
				// Each shadow is added before its text and sits one pixel down and right of it.
				this.addChild(this.textOverlayBotShadow);
				this.addChild(this.textOverlayShadow);
				this.addChild(this.textOverlayBot);
				this.addChild(this.textOverlay);
				this.textOverlay.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("golden_notification_golden"), "Tiamat36", "left", 1f);
				this.textOverlayBot.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("golden_notification_epic"), "Tiamat36", "left", 1f);
				this.textOverlayShadow.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("golden_notification_golden"), "Tiamat36", "left", 1f);
				this.textOverlayBotShadow.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("golden_notification_epic"), "Tiamat36", "left", 1f);
				// The top line is centred horizontally at the container's top. The bottom line is
				// centred with its bottom on the container's bottom edge.
				this.textOverlay.X = (this.bg.Width - this.textOverlay.TextWidth) / 2f;
				this.textOverlay.Y = 0f;
				this.textOverlayShadow.X = this.textOverlay.X + 1f;
				this.textOverlayShadow.Y = this.textOverlay.Y + 1f;
				this.textOverlayBot.X = (this.bg.Width - this.textOverlayBot.TextWidth) / 2f;
				this.textOverlayBot.Y = this.bg.Height - this.textOverlayBot.TextHeight;
				this.textOverlayBotShadow.X = this.textOverlayBot.X + 1f;
				this.textOverlayBotShadow.Y = this.textOverlayBot.Y + 1f;
			}
			else
			{
				this.addChild(this.textOverlay);
			}
			this.bg.Events.MouseEnter += this.MouseEntered;
			this.bg.Events.MouseClick += this.MouseClick;
			this.bg.Events.MouseEnter += this.MouseEntered;
		}

		public void Init(ShopBonusLootCard card)
		{
			this.blackBackdrop.NineRect = Drawable.DefaultNineRect;
			// The backdrop covers the whole screen, and alpha 0.5 dims everything behind the card.
			this.blackBackdrop.GetSprite().SetAsBox(GameSettings.ScreenWidth, GameSettings.ScreenHeight, Color.black, Color.black);
			this.blackBackdrop.Alpha = 0.5f;
			this.displayCard = card;
			// The Layout versions of ShopBonusLootCard and its full-screen variant both ignore
			// width and height, so these numbers do not change the result.
			this.displayCard.Layout(100, 100);
			// Uses the card's own icon graphic ID, so the badge and the card show the same image.
			this.icon.SetGraphicByID(card.Card.Icon.Contents.Graphic.ID, 1);
			this.icon.Contents.MouseEnabled = false;
			// Uses MaxWidth on both axes, treating the icon area as square.
			this.icon.X = (this.bg.Width - this.icon.MaxWidth) / 2f;
			this.icon.Y = (this.bg.Height - this.icon.MaxWidth) / 2f;
		}

		public void MouseEntered(Drawable d)
		{
			this.ShowCardToolTip();
		}

		public void MouseExited(Drawable d)
		{
			this.HideCardToolTip();
		}

		public void MouseClick(Drawable d)
		{
			this.ShowCardToolTip();
		}

		private void GlobalHide(Vector2 e)
		{
			this.HideCardToolTip();
		}

		private void ShowCardToolTip()
		{
			if (this.HasParent)
			{
				// Subscribes to any mouse-down so the next press anywhere calls GlobalHide.
				// HideCardToolTip removes this handler.
				MouseUpdater.Instance.MouseDown += this.GlobalHide;
				this.Parent.addChild(this.blackBackdrop);
				this.Parent.addChild(this.displayCard);
				// Puts the card's right edge on the badge's left edge, 50 px higher than the
				// badge.
				this.displayCard.X = this.X - this.displayCard.GetProperWidth();
				this.displayCard.Y = this.Y - 50f;
			}
		}

		private void HideCardToolTip()
		{
			MouseUpdater.Instance.MouseDown -= this.GlobalHide;
			this.blackBackdrop.RemoveFromParent();
			this.displayCard.RemoveFromParent();
		}
	}
}
