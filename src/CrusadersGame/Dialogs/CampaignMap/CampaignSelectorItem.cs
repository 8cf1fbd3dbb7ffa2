/*
 * Two campaign-map widgets. CampaignSelectorItem is a button for one campaign. Init binds the
 * campaign and its two callbacks. A locked campaign greys the item, disables the button, lays a
 * lock icon over a dark disc and shows a tooltip on hover that lists each requirement as met or
 * unmet. DivineCurrencyDisplay shows a reset currency's icon over a masked glow, with its amount
 * and bonus text and, for a special event, an extra currency box. Its Init fills in the content
 * and then calls Layout, which sizes the box around the text and places the event box.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen.UIComponents;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.CampaignMap
{
	public class CampaignSelectorItem : Drawable
	{
		/// <summary>
		/// Static, so one size is shared by every item. SetSize changes it for all of them, and
		/// Init and the graphic-loaded handler use it to centre the lock icon.
		/// </summary>
		public static int FixedWidth = 144;
		public static int FixedHeight = 56;

		public static int Spacing = 10;

		/// <summary>
		/// Both are set in Init and stay null before it, which is why Clicked checks them.
		/// </summary>
		private Action<CampaignDef> OnSelect;
		private Action<CampaignSelectorItem> ButtonStateToggle;

		/// <summary>
		/// Starts with empty labels; Init loads the campaign's button graphic and font.
		/// </summary>
		private DrawableButton button = new DrawableButton(string.Empty, string.Empty);
		private Drawable lockedIcon = new Drawable("Icon_UI_Lock");
		private Drawable lockedIconShadow = new Drawable("circle_32");
		private ColoredGameToolTip tooltip = new ColoredGameToolTip();
		private ToolTipData tooltipdata = new ToolTipData(null);
		public bool Selected = false;

		public CampaignDef def;

		public CampaignSelectorItem()
		{
			addChild(button);
			button.OnClick = Clicked;
			button.ShowClickHighlight = false;

			lockedIcon.MouseChildren = false;
			lockedIcon.MouseEnabled = false;

			// A black tint at 0.8 alpha turns the circle graphic into a dark disc behind the lock.
			lockedIconShadow.Tint = new Color(0f, 0f, 0f);
			lockedIconShadow.MouseChildren = false;
			lockedIconShadow.MouseEnabled = false;
			lockedIconShadow.Alpha = 0.8f;

			// Runs the same lock-icon placement as Init again when the button background's graphic
			// finishes loading.
			button.background.OnGraphicLoaded += Button_OnGraphicLoaded;
		}

		/// <summary>
		/// Height is 40% of width, truncated. For example, SetSize(150) gives 150 by 60.
		/// </summary>
		public static void SetSize(int width)
		{
			FixedWidth = width;
			FixedHeight = (int)(width * 0.40f);
		}

		/// <summary>
		/// The campaign callback runs before the toggle callback, so the owner sees the selection
		/// before it updates button states.
		/// </summary>
		void Clicked()
		{
			if (OnSelect != null)
				OnSelect(def);

			if (ButtonStateToggle != null)
				ButtonStateToggle(this);
		}

		/// <summary>
		/// A locked campaign stays disabled even when enabled is true. Init must already have set
		/// def.
		/// </summary>
		public void SetState(bool enabled)
		{
			button.Enabled = enabled && !def.IsLocked;
		}

		public void Init(CampaignDef def, int indent, Action<CampaignDef> selectCallback, Action<CampaignSelectorItem> buttonToggleCallback)
		{
			this.def = def;
			OnSelect = selectCallback;
			ButtonStateToggle = buttonToggleCallback;
			// Unhooks the tooltip handlers first, so an item re-initialised several times does not
			// stack them and an item that is now unlocked stops showing the tooltip.
			button.background.Events.MouseEnter -= ShowTooltip;
			button.background.Events.MouseExit -= HideTooltip;

			GraphicDef button_graphicDef = GraphicFactory.Instance.GetGraphicDefByID(def.ButtonGraphicID);

			button.Init(button_graphicDef.Name, string.Empty, "Tiamat14");
			button.X = indent;

			// The lock overlay is a child only while the campaign is locked. The unlocked branch
			// removes it again.
			if (def.IsLocked)
			{
				addChild(lockedIconShadow);
				addChild(lockedIcon);
				Greyscale = true;
				button.Enabled = false;
				button.background.Events.MouseEnter += ShowTooltip;
				button.background.Events.MouseExit += HideTooltip;
			}
			else
			{
				lockedIcon.RemoveFromParent();
				lockedIconShadow.RemoveFromParent();
				Greyscale = false;
				button.Enabled = true;
			}

			// Centres the lock over the FixedWidth by FixedHeight button area. With 144 by 56 and
			// a 32-pixel icon, the offset is (144-32)/2 = 56 across and (56-32)/2 = 12 down.
			lockedIcon.X = button.X + (FixedWidth - lockedIcon.Width) / 2;
			lockedIcon.Y = button.Y + (FixedHeight - lockedIcon.Height) / 2;

			// Centres the disc horizontally on the lock and raises it 2 px.
			lockedIconShadow.X = lockedIcon.X + (lockedIcon.Width - lockedIconShadow.Width) / 2;
			lockedIconShadow.Y = lockedIcon.Y - 2;
		}

		void Button_OnGraphicLoaded(Drawable obj)
		{
			lockedIcon.X = button.X + (FixedWidth - lockedIcon.Width) / 2;
			lockedIcon.Y = button.Y + (FixedHeight - lockedIcon.Height) / 2;

			lockedIconShadow.X = lockedIcon.X + (lockedIcon.Width - lockedIconShadow.Width) / 2;
			lockedIconShadow.Y = lockedIcon.Y - 2;
		}

		void HideTooltip(Drawable e)
		{
			tooltip.Hide();
		}

		/// <summary>
		/// Builds one string: a "Conditions" header, then one line per requirement in the form
		/// icon|text. A met requirement gets AdventureCompleteIcon and an unmet one gets
		/// FormationX. The tooltip is rebuilt on every hover and opens below the button's centre
		/// with an arrow.
		/// </summary>
		void ShowTooltip(Drawable e)
		{
			string tooltip_data = string.Empty;
			tooltip_data += "Conditions";
			Dictionary<string, bool> dict = ConditionUtil.GetRequirementList(this.def.Requirements, this.def.CampaignConditions, null);
			foreach (KeyValuePair<string, bool> kvp in dict)
			{
				tooltip_data += "\n" + (kvp.Value ? "AdventureCompleteIcon" : "FormationX") + "|" + kvp.Key;
			}

			tooltipdata.BuildFromItemListDescription(tooltip_data, null);
			tooltip.Init(tooltipdata, null, true);
			tooltip.SetArrow(true, "ToolTip_AboveArrow");
			tooltip.Show(Drawable.Root, button.ScreenX + (int)button.Width / 2, button.ScreenY + (int)button.Height / 2, ColoredGameToolTip.Position.Below);
		}
	}

	public class DivineCurrencyDisplay : Drawable
	{
		/// <summary>
		/// Instance defaults. Layout may make the background taller than FixedHeight, but never
		/// narrower or wider.
		/// </summary>
		public int FixedWidth = 230;
		public int FixedHeight = 70;

		private SpecialEvent.SpecialEventHandler specialEvent;

		/// <summary>
		/// The glow sits inside a holder whose origin is the glow's centre. The holder is masked by
		/// glowMask, so the glow is clipped to the box minus a 4-px inset.
		/// </summary>
		Drawable glowCenterHolder = new Drawable();
		Drawable glow = new Drawable("DivineFavorIconBackground");
		Drawable glowMask = new Drawable();

		UniformScaledGraphic icon = new UniformScaledGraphic(48, 48);
		Drawable amountText = new Drawable();
		Drawable background = new Drawable("ContainerBox2");
		Drawable dpsBonusText = new Drawable();

		Event.EventDialogTopBar.CurrencyBox eventCurrency = new Event.EventDialogTopBar.CurrencyBox();

		public DivineCurrencyDisplay()
		{
			background.NineRect = Drawable.DefaultNineRect;
			background.Width = FixedWidth;
			background.Height = FixedHeight;

			// Placeholder text. Init always replaces amountText, and replaces dpsBonusText only
			// when the currency has at least one effect.
			amountText.SetText("x999M", "Tiamat26", "left");
			dpsBonusText.SetText("(+100% DPS)", "Verdana12", "left");

			glowMask.SetMask(4);
			glowCenterHolder.SetMaskedBy(glowMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);

			addChild(background);
			addChild(glowMask);
			addChild(glowCenterHolder); // for glow

			glowCenterHolder.addChild(glow);
			// Offsetting by half the glow's size puts its centre on the holder's origin, so Layout
			// places the glow by moving the holder.
			glow.X = -glow.Width / 2;
			glow.Y = -glow.Height / 2;
			glow.Tint = CrusadersGame.GameUtils.UIConstants.GlowTints.DivineFavor;

			addChild(icon);
			addChild(amountText);
			addChild(dpsBonusText);
		}

		public void Init(ResetCurrencyDef currency, SpecialEvent.SpecialEventHandler specialEvent = null)
		{
			this.specialEvent = specialEvent;
			icon.SetGraphicByID(currency.GraphicID);

			// Each effect substitutes the current amount into its effect string and parses it.
			// Every pass writes the same "+amount% Gold" text.
			foreach (EffectDef def in currency.Effects)
			{
				string effectstring = def.BaseEffectKeyParams.OriginalEffectString.Replace("$(reset_currency_count)", currency.CurrentAmount.ToString());
				EffectDef new_def = EffectDef.GetEffectDefFromString(effectstring, new Dictionary<string, object>());

				dpsBonusText.SetText("+" + Utils.FormatBigNumber(currency.CurrentAmount) + "% Gold", "Tiamat18", "center");
			}

			amountText.SetText("x" + Utils.FormatBigNumber(currency.CurrentAmount), "Tiamat22", "center");

			//special event currency box
			if (specialEvent != null)
			{
				addChild(eventCurrency);
				eventCurrency.Init(specialEvent.EventToken.MiniGraphicID, specialEvent.EventToken.DisplayCount, specialEvent.EventToken.NamePlural);
			}
			else
			{
				eventCurrency.RemoveFromParent();
			}

			// Runs last, because it measures the text just set.
			Layout();
		}

		public void Layout()
		{
			// Both texts share one width and are right-aligned to the box edge, leaving room for
			// the icon on the left.
			amountText.TextAreaWidth = FixedWidth - 10 - icon.Contents.X * 2;
			dpsBonusText.TextAreaWidth = amountText.TextAreaWidth;

			amountText.SetText(amountText.GetText(), amountText.GetFont(), "center");
			dpsBonusText.SetText(dpsBonusText.GetText(), dpsBonusText.GetFont(), "center");

			float sep = 3;

			float text_height = amountText.TextHeight + dpsBonusText.TextHeight + sep;

			float focused_height = FixedHeight;
			if (FixedHeight < text_height)
			{
				focused_height = text_height + (sep * 2);
			}
			background.Height = focused_height;

			// Centres the icon vertically in the possibly taller box.
			icon.Y = (focused_height - icon.MaxHeight) / 2;
			icon.X = 10;

			// Puts the glow's centre at the icon's content offset, halfway down the box.
			glowCenterHolder.X = icon.X + icon.Contents.X;
			glowCenterHolder.Y = focused_height / 2;
			int fmh_glow_mask_padding = 4;
			// Redraws the mask to the current height, inset 4 px on every side.
			glowMask.GetSprite().SetAsBox(FixedWidth - fmh_glow_mask_padding * 2, (int)focused_height - fmh_glow_mask_padding * 2, Color.red, Color.red);
			glowMask.X = fmh_glow_mask_padding;
			glowMask.Y = fmh_glow_mask_padding;

			amountText.X = FixedWidth - amountText.TextAreaWidth;
			// Centres the two-line text block vertically in the background.
			amountText.Y = (background.Height - text_height) / 2 + 0;

			dpsBonusText.X = FixedWidth - dpsBonusText.TextAreaWidth;
			dpsBonusText.Y = amountText.Y + amountText.TextHeight + sep;


			// The event box adds 32 px below the content. The mask is redrawn for the new height,
			// and the box is centred horizontally, overlapping the old bottom edge by 2 px.
			if (eventCurrency.HasParent)
			{
				//increase height
				background.Height += 32;

				//adjust glow mask
				glowMask.GetSprite().SetAsBox(FixedWidth - fmh_glow_mask_padding * 2, (int)background.Height - fmh_glow_mask_padding * 2, Color.red, Color.red);

				eventCurrency.X = (background.Width - eventCurrency.Width) / 2;
				//bottom
				eventCurrency.Y = focused_height - 2;
			}
		}
	}
}
