/*
 * Shows a package-deal purchase dialog, picking a multi-crusader or single layout to suit the deal
 * and adding a sale banner when it is discounted. Show stores the deal, the purchase callback and
 * the controller, then lays out and opens the dialog. A purchase from either layout or from the
 * gamepad A button goes to the user's package deal handler. A non-empty loot result fires the
 * stored callback and opens the chest dialog with that loot; the dialog hides in every case. On
 * console, the close button is swapped for a bottom context menu.
 */
namespace CrusadersGame.Dialogs.PackageDeals
{
	using CrusadersGame.GameScreen;
	using CrusadersGame.User;
	using System;
	using System.Collections.Generic;
	using UnityEngine;
	using UnityGameEngine;
	using UnityGameEngine.Display;
	using UnityGameEngine.Dialogs;
	using UnityGameEngine.GamePad;
	using UnityGameEngine.Utilities;

	public class PackageDealsDialog : Dialog
	{
		private Drawable background;
		private Drawable title;
		private PackageDealsSingleLayout singleLayout;
		private PackageDealsMultiLayout multiLayout;
		private Drawable saleBanner;
		private DropShadowText saleDiscountText;
		private DrawableButton closeButton;
		private UserPackageDealsHandler.PackageDealDetails def;
		private Action<UserPackageDealsHandler.PackageDealDetails> packPurchased;
		private CrusadersGameController controller;

		public PackageDealsDialog(Drawable parentClip) : base(parentClip)
		{
	this.background = new Drawable("BGStandard");
	this.title = new Drawable();
	this.singleLayout = new PackageDealsSingleLayout();
	this.multiLayout = new PackageDealsMultiLayout();
	this.saleBanner = new Drawable("SaleBanner");
	float outlineSize = 1f;
	Color? textColor = default(Color?);
	// Dark red shadow behind the discount text.
	Color? shadow = Utils.CreateColor(20, 0, 0);
	this.saleDiscountText = new DropShadowText(outlineSize, textColor, shadow);
	this.closeButton = new DrawableButton("CornerCloseButton", string.Empty);
	this.DialogWidth = 810;
	this.DialogHeight = 490;
	this.background.NineRect = Drawable.DefaultNineRect;
	this.background.Width = this.DialogWidth;
	this.background.Height = this.DialogHeight;
	this.addChild(this.background);
	this.addChild(this.singleLayout);
	this.closeButton.MinimumClickRegionSize = 80;
	this.addChild(this.closeButton);
	this.saleBanner.NineRect = Drawable.DefaultNineRect;
	this.closeButton.OnClick = new ButtonCallback(this.CloseClicked);
	this.ClickBackgroundToClose = true;
	if (GameSettings.IsConsole)
	{
		this.removeChild(this.closeButton);
		// Console shows an empty bottom context menu in place of the close button.
		ConsoleButtonData[] buttons = new ConsoleButtonData[0];
		this.SetBottomContextMenu(buttons, true, true);
		this.addChild(this.bottomContextMenu);
	}
}

private void CloseClicked()
{
	this.Hide(false);
}

public void Show(UserPackageDealsHandler.PackageDealDetails def, Action<UserPackageDealsHandler.PackageDealDetails> packPurchased, CrusadersGameController controller)
{
	this.packPurchased = packPurchased;
	this.controller = controller;
	this.def = def;
	// Both layouts are removed first so that repeated Show calls attach only the one that fits the
	// current deal.
	this.removeChild(this.multiLayout);
	this.removeChild(this.singleLayout);
	// More than one crusader in the deal picks the multi layout; one or none uses the single
	// layout.
	if (def.LootByCrusader.Count > 1)
	{
		this.addChild(this.multiLayout);
		this.multiLayout.Init(def);
		this.multiLayout.OnPurchase = new Action<UserPackageDealsHandler.PackageDealDetails>(this.PurchasePack);
	}
	else
	{
		this.addChild(this.singleLayout);
		this.singleLayout.Init(def);
		this.singleLayout.OnPurchase = new Action<UserPackageDealsHandler.PackageDealDetails>(this.PurchasePack);
	}
	this.saleBanner.RemoveFromParent();
	this.saleDiscountText.RemoveFromParent();
	if (def.Sale)
	{
		this.saleDiscountText.SetText(def.DiscountText, "Verdana16", "left", 1f);
		this.addChild(this.saleBanner);
		this.addChild(this.saleDiscountText);
	}
	// The close button is moved to the top of the draw order so the banner and text added above do
	// not cover it.
	this.setChildIndex(this.closeButton, this.NumChildren - 1);
	if (GameSettings.IsConsole)
	{
		this.removeChild(this.closeButton);
	}
	this.Layout();
	this.ShowDialog(null);
}

private void PurchasePack(UserPackageDealsHandler.PackageDealDetails details)
{
	CrusadersGame.User.UserData.Instance.PackageDealsHandler.PurchasePack(details.PremiumItemID, new Action<List<UserLootHandler.ChestLootDetails>>(this.PackPurchased));
}

private void PackPurchased(List<UserLootHandler.ChestLootDetails> lootDetails)
{
	// A null or empty result counts as failure: no callback and no chest dialog, though the dialog
	// still closes.
	if (lootDetails != null && lootDetails.Count > 0)
	{
		if (this.packPurchased != null)
		{
			this.packPurchased(this.def);
		}
		GameDialogs.Instance.ShowOpenChestDialog(this.controller, lootDetails);
	}
	this.Hide(false);
}

public void Layout()
{
	this.singleLayout.X = 6f;
	this.singleLayout.Y = 6f;
	this.singleLayout.Layout((int)this.background.Width, (int)this.background.Height);
	this.multiLayout.X = 6f;
	this.multiLayout.Y = 6f;
	// The multi layout is inset 6 pixels on every side, while the single layout gets the full
	// background size at the same offset.
	this.multiLayout.Layout((int)this.background.Width - 12, (int)this.background.Height - 12);
	this.title.X = (this.background.Width - Math.Max(this.title.Width, this.title.TextWidth)) / 2f;
	this.title.Y = 10f;
	this.closeButton.X = this.background.Width - this.closeButton.Width;
	this.closeButton.Y = 0f;
	// The banner is flipped with ScaleX -1, so X is set from its absolute width, less 23, to place
	// it. The banner is 55 pixels wider than the discount text.
	this.saleBanner.ScaleX = -1f;
	this.saleBanner.Width = this.saleDiscountText.TextWidth + 55f;
	this.saleBanner.X = Math.Abs(this.saleBanner.Width) - 23f;
	this.saleBanner.Y = 10f;
	this.saleDiscountText.X = 10f;
	// The discount text is centred in a 33-pixel band that starts 6 pixels below the top of the
	// banner.
	this.saleDiscountText.Y = this.saleBanner.Y + 6f + (33f - this.saleDiscountText.TextHeight) / 2f;
	if (GameSettings.IsConsole)
	{
		// The console menu sits just below the dialog body and is 60 pixels tall.
		this.bottomContextMenu.Layout(this.DialogWidth, 60);
		this.bottomContextMenu.X = 0f;
		this.bottomContextMenu.Y = this.DialogHeight;
	}
}

public override IGamepadElement[] GetAllGamepadElements()
{
	// Relies on the deal stored by Show; the multi layout uses the dialog's default element
	// search, and the single layout supplies its own elements.
	if (this.def.LootByCrusader.Count > 1)
	{
		return base.GetAllGamepadElements();
	}
	return this.singleLayout.GetAllGamepadElements();
}

public override IGamepadElement GetDefaultGamepadElement()
{
	if (this.def.LootByCrusader.Count > 1)
	{
		return base.GetDefaultGamepadElement();
	}
	return this.singleLayout.GetDefaultGamepadElement();
}

public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
{
	// Pressing A buys the shown deal directly; any other input goes to the base handling.
	if (button == GamepadButton.A && mode == GamepadButtonMode.Down)
	{
		this.PurchasePack(this.def);
		return true;
	}
	return base.OnGamepadOwnerButton(button, mode);
}

protected override void ChangeFocusEvent(IGamepadElementOwner newOwner)
{
	base.ChangeFocusEvent(newOwner);
	// Console buttons on both layouts are enabled only while this dialog owns gamepad focus.
	this.singleLayout.EnableConsoleButtons(this == newOwner);
	this.multiLayout.EnableConsoleButtons(this == newOwner);
}
}
}
