/*
 * A selectable shop offer button showing a chest graphic, a quantity, an optional crossed-out
 * earlier quantity and a price with a currency icon. Init fills it from chest data, works out the
 * price text and whether the player can afford it, then calls the virtual Layout with the virtual
 * size. The background frame follows the disabled, selected and hovered state. A press flashes an
 * additive highlight that fades after release. Clicks or a gamepad A press run OnClick. Fonts come
 * from a static dictionary filled once by the virtual LoadProperties.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

using CrusadersGame.Defs;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;

namespace CrusadersGame.Dialogs.Shop
{
	public class ShopItemRadioButton:Drawable, IGamepadElement
	{
		/// <summary>
		/// Shared by every instance of this class and its subclasses, and filled on first
		/// construction.
		/// </summary>
		protected static Dictionary<string, string> properties;
		
		public const float ButtonWidth = 140;
		public const float ButtonHeight = 50;
		
		protected Drawable background;
		protected Drawable backgroundHighlight;
		protected DropShadowText buyText = new DropShadowText();
		protected DropShadowText nameText = new DropShadowText();
		protected DropShadowText costText = new DropShadowText();
		protected UniformScaledGraphic chestGraphic = new UniformScaledGraphic(40, 40, 1);
		protected UniformScaledGraphic costGraphic = new UniformScaledGraphic(20, 20, 1);
		protected Drawable prevNameText = new Drawable();
		protected Drawable cross = new Drawable("UI_ShopDialog_RadioButtonCross");
		
		protected int numItems;
		public UserChestHandler.ChestData Details;
		
		public Action OnClick;
		
		protected bool showSaleVersion;
		
		protected bool selected;
		protected bool mouseOver;
		protected bool enabled = true;
		
		private float fadeTime = 0.5f;
		private SimpleTween highlightFadeTween = new SimpleTween();
		/// <summary>
		/// LoadProperties is virtual, so a subclass override runs here, before the subclass
		/// constructor body.
		/// </summary>
		public ShopItemRadioButton()
		{
			LoadProperties();
			background = new Drawable("Button_SimpleGreen");
			backgroundHighlight = new Drawable("Button_SimpleGreen");
			// Only the background takes mouse input. The other parts have it turned off so events
			// reach the background.
			background.Events.MouseClick += this.Clicked;
			background.Events.MouseDown += this.MouseDown;
			background.Events.MouseEnter += this.MouseOver;
			background.Events.MouseExit += this.MouseOut;
			background.Events.MouseUp += this.MouseUp;
			background.NineRect = Drawable.DefaultNineRect;
			// The highlight is not added here. ShowHighlight attaches it while pressed and it is
			// drawn additively.
			backgroundHighlight.NineRect = new Rect(.25f, .25f, .75f, .75f);
			backgroundHighlight.MouseEnabled = false;
			backgroundHighlight.GetSprite().Additive = true;
			nameText.MouseEnabled = false;
			costText.MouseEnabled = false;
			costGraphic.MouseEnabled = false;
			prevNameText.MouseEnabled = false;
			cross.MouseEnabled = false;
			chestGraphic.MouseEnabled = false;
			chestGraphic.MouseChildren = false;
			addChild(background);
			addChild(chestGraphic);
			addChild(buyText);
			addChild(nameText);
			addChild(costGraphic);
			addChild(costText);
			addChild(prevNameText);
			addChild(cross);
		}
		
		protected virtual float radioButtonWidth {get{return ButtonWidth;}}
		protected virtual float radioButtonHeight {get{return ButtonHeight;}}
		
		public int NumItems {get{return numItems;}}
		
		/// <summary>
		/// Setting either flag recomputes the background frame.
		/// </summary>
		public bool Selected
		{
			get {return selected;}
			set {selected = value; CalculateFrame();}
		}
		public bool Enabled
		{
			get {return enabled;}
			set {enabled = value; CalculateFrame();}
		}
		
		public virtual void LoadProperties()
		{
			// Fills the dictionary only while it is null, so later calls from any subclass keep
			// the fonts already there.
			if (properties == null)
			{
				properties = new Dictionary<string, string>{{"prevFont", "Tiamat12"}, {"nameFont", "Tiamat14"}, {"costFont", "Tiamat14"}};
				
			}
		}
		
		/// <summary>
		/// Lays out left to right: the chest at (10, 5), then the quantity overlapping its right
		/// edge and aligned to its bottom, then a "Cost" heading and the price centred in the space
		/// right of the quantity. A chest MaxWidth of 40 gives the quantity X 10 + 40 - 10 = 40.
		/// </summary>
		public virtual void Layout(float width, float height)
		{
			background.X = 0;
			background.Y = 0;
			background.Width = width;
			background.Height = height;
			backgroundHighlight.Width = width;
			backgroundHighlight.Height = height;
			chestGraphic.X = 10;
			chestGraphic.Y = 5;
			
			nameText.X = chestGraphic.X + chestGraphic.MaxWidth - 10;
			nameText.Y = chestGraphic.Y + chestGraphic.MaxHeight - nameText.TextHeight -2;
			
			float buyX = nameText.X + nameText.TextWidth + 15;
			
			
			
			// The sale version puts the old quantity 16 above the new one, with the cross squeezed
			// to 0.3 width and centred on it. The new quantity moves 10 to the right.
			if (showSaleVersion) {
				prevNameText.X = nameText.X + 10;
				prevNameText.Y = nameText.Y - 16;
				cross.ScaleX = 0.3f;
				cross.X = prevNameText.X + (prevNameText.TextWidth - cross.Width)/2;
				cross.Y = prevNameText.Y + (prevNameText.TextHeight - cross.Height)/2 + 1;
				nameText.X += 10;
			}
			buyText.TextAreaWidth = width - buyX;
			buyText.SetText("Cost", "Tiamat12", "center");
			buyText.X = buyX;
			buyText.Y = 4;
			float costTextWidth = costText.TextWidth;
			// With a currency icon attached, half the icon's width is taken off the text width, so
			// icon and price together sit nearer the centre.
			if (costGraphic.HasParent)
			{
				costTextWidth = costText.TextWidth - (costGraphic.Width / 2);
			}
			costText.X = buyText.X + (buyText.TextAreaWidth - costTextWidth) / 2;
			costText.Y = 10 + ((height - costText.TextHeight) / 2);
			costGraphic.X = costText.X - (costGraphic.Width);
			costGraphic.Y = costText.Y + (costText.TextHeight - costGraphic.MaxHeight) / 2;
		}
		
		/// <summary>
		/// numItems can exceed the chest count by a sale bonus. Call this before showing the
		/// button, since Layout measures the texts and icon set here.
		/// </summary>
		public void Init(UserChestHandler.ChestData details, int numItems, bool showSaleVersion = false)
		{
			this.showSaleVersion = showSaleVersion;
			Enabled = true;
			selected = false;
			this.numItems = numItems;
			// The old count text is rewritten only when the counts differ. It stays hidden unless
			// showSaleVersion is set.
			if (numItems != details.RareChestCount)
			{		
				prevNameText.SetText("x" + details.RareChestCount, GetProperty("nameFont"));
				prevNameText.Alpha = .9f;
			}
			prevNameText.Visible = showSaleVersion;
			cross.Visible = showSaleVersion;
			Details = details;
			
			chestGraphic.SetGraphicByID(CrusadersGameDataSet.Instance.GetChestTypeDefByID(details.ChestTypeID).GraphicID);
			
			nameText.SetText("x" + numItems, GetProperty("nameFont"));
			PremiumItemDef purchaseItem = CrusadersGameDataSet.Instance.GetPremiumItemDefByID(details.ItemID);
			
			// The premium item's display cost is used when set. Otherwise the formatted cost is
			// used, with "$" in front when the offer is neither rubies nor tokens.
			string cost = Utils.FormatNumber(details.Cost);
			if (purchaseItem != null && purchaseItem.DisplayCost != string.Empty)
				cost = purchaseItem.DisplayCost;
			else if (!details.Rubies && !details.Tokens)
				cost = "$" + cost;
			
			
			costText.SetText(cost, GetProperty("costFont"));
			// Both are detached and added again, so only an offer with a currency shows the icon,
			// and the price text is drawn over it.
			removeChild(costGraphic);
			removeChild(costText);
			if (details.Rubies)
			{
				addChild(costGraphic);
				costGraphic.SetGraphicByName("GemIcon");
				// Ruby and token offers are disabled when the player holds less than the cost.
				// Other offers stay enabled.
				Enabled = CrusadersGame.User.UserData.Instance.RedRubies >= details.Cost;
			}
			else if (details.Tokens)
			{
				addChild(costGraphic);
				SpecialEventHandler eventHandler = CrusadersGame.User.UserData.Instance.SpecialEvents.GetEvent(details.EventID);
				costGraphic.SetGraphicByID(eventHandler.EventToken.GraphicID);
				Enabled = eventHandler.EventToken.UserCount >= details.Cost;
			}
			else if (GameSettings.IsKongregate)
			{
				addChild(costGraphic);
				costGraphic.SetGraphicByName("Icon_KongKred");
				costText.SetText(string.Empty + details.Cost, GetProperty("costFont"));
			}
			addChild(costText);
			Layout(radioButtonWidth, radioButtonHeight);
		}
		/// <summary>
		/// Background frame numbers used by CalculateFrame. Subclasses may override them.
		/// </summary>
		protected virtual int DisabledFrame {get{return 0;}}
		protected virtual int EnabledFrame {get{return 1;}}
		protected virtual int SelectedFrame {get{return 2;}}
		protected virtual int HoveredFrame {get{return 2;}}
		
		/// <summary>
		/// Disabled beats everything, then selected beats hover, so an enabled, selected and
		/// hovered button shows SelectedFrame. The frame changes only when it differs.
		/// </summary>
		protected virtual void CalculateFrame()
		{
			int newFrame;
			if (enabled)
			{
				newFrame = EnabledFrame;
				if (selected)
				{
					newFrame = SelectedFrame;
				}
				else if (mouseOver)
				{
					newFrame = HoveredFrame;
				}
			}
			else
			{
				newFrame = DisabledFrame;
			}
			if (newFrame != background.CurrentFrame)
			{
				background.gotoAndStop(newFrame);
			}
		}

		private void ShowHighlight()
		{
			// Stops a running fade so it cannot keep lowering the alpha that was just reset to 1.
			if (highlightFadeTween.Active)
			{
				highlightFadeTween.Stop();
			}
			backgroundHighlight.Alpha = 1;
			addChild(backgroundHighlight);
		}
		
		private void FadeHighlight()
		{
			// Fades the highlight alpha linearly from 1 to 0 over fadeTime, then HighlightFaded
			// detaches it.
			highlightFadeTween.Init(
				a =>
				{
					backgroundHighlight.Alpha = a;
				},
				SimpleTween.EaseLinear,
				1,
				0,
				fadeTime);
			highlightFadeTween.OnFinish = HighlightFaded;
		}
		
		private void HighlightFaded()
		{
			removeChild(backgroundHighlight);
		}
		
		private void MouseUp(Drawable d)
		{
				
		}
		
		private void MouseDown(Drawable d)
		{
			// Listens for a release anywhere, so the highlight fades even if the pointer left the
			// button before release.
			MouseUpdater.Instance.MouseUp += this.GlobalMouseUp;
			ShowHighlight();
		}
		
		private void GlobalMouseUp(Vector2 v)
		{
			// Unsubscribes first, so each press fades the highlight once.
			MouseUpdater.Instance.MouseUp -= this.GlobalMouseUp;
			FadeHighlight();
		}
		
		private void MouseOut(Drawable d)
		{
			mouseOver = false;
			CalculateFrame();
		}
		private void MouseOver(Drawable d)
		{
			mouseOver = true;
			CalculateFrame();
		}
		
		private void Clicked(Drawable d)
		{
			// A disabled button ignores mouse clicks.
			if (!enabled) return;
			if (OnClick != null)
			{
				OnClick();
			}
		}
		
		protected string GetProperty(string name)
		{
			return properties != null && properties.ContainsKey(name)
				? properties[name]
					: string.Empty;
		}
			
		public bool OnGamepadSelectionChanged(bool wasSelected)
		{
			return false;
		}
			
		/// <summary>
		/// Pressing A down runs OnClick and reports the input as handled. Other buttons and modes
		/// return false.
		/// </summary>
		public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
		{
			if (button == GamepadButton.A
				&& mode == GamepadButtonMode.Down)
			{
				if (OnClick != null)
				{
					OnClick();
				}
				return true;
			}
			return false;
		}
		
		public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			return false;
		}
	}
}
