/*
 * A square upgrade icon that tells single clicks from double clicks and shows whether its upgrade
 * is bought. It pulses a glow while the upgrade can be bought. Init binds a hero and an upgrade
 * and shows either the purchase button or the purchased background. SetPurchaseButtonState then
 * greys parts out based on gold and the level requirement, and starts or stops the pulse. Both
 * background buttons send clicks to PurchaseButtonClicked, which raises OnClick or OnDoubleClick.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.HeroDialog
{
	public class HeroUpgradeButtonLarge : Drawable
	{
		public Action<UpgradeDef> OnClick;
		public Action<UpgradeDef> OnDoubleClick;
		UpgradeDef upgradeDef;
		Hero hero;
		double gold;
		CrusadersGameController controller;

		DrawableButton purchaseButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
		DrawableButton BGPurchased = new DrawableButton("HeroUpgradeBGShapes",string.Empty);
		Drawable backgroundHolder = new Drawable();
		Drawable backgroundGlow = new Drawable("UIPhone_GenericGreenButton");
		UniformScaledGraphic upgradeGraphic = new UniformScaledGraphic(64,64,1f);

		int boxWidth = 64;
		int boxHeight = 64;

		bool nextClickDouble = false;
		SimpleTimer clickTimer = new SimpleTimer();

		SimpleTween pulseTween = new SimpleTween();
		bool pulsing = false;

		public HeroUpgradeButtonLarge(CrusadersGameController controller, string alternateBackground = null, bool displayOnlyMode = false)
		{
			this.controller = controller;

			addChild(backgroundHolder);

			purchaseButton.OnClick = PurchaseButtonClicked;
			purchaseButton.MatchTextSize = false;

			purchaseButton.SetWidth(boxWidth);
			purchaseButton.SetHeight(boxHeight);

			// The button and glow are centred on this drawable's origin, spanning -32 to 32 on
			// both axes.
			purchaseButton.X = -boxWidth / 2;
			purchaseButton.Y = -boxHeight / 2;

			backgroundGlow.NineRect = Drawable.DefaultNineRect;

			backgroundGlow.Width = boxWidth;
			backgroundGlow.Height = boxHeight;

			// The glow is drawn additively on frame 2 of the green button graphic. It ignores the
			// mouse so clicks reach the button beneath it.
			backgroundGlow.GetSprite().Additive = true;

			backgroundGlow.gotoAndStop(2);

			backgroundGlow.MouseEnabled = false;

			backgroundGlow.X = purchaseButton.X;
			backgroundGlow.Y = purchaseButton.Y;

			upgradeGraphic.SetSize(boxWidth - 4, boxHeight - 4, 1f);
			upgradeGraphic.MouseEnabled = false;
			upgradeGraphic.MouseChildren = false;

			BGPurchased.OnClick = PurchaseButtonClicked;

			backgroundHolder.addChild(BGPurchased);
			addChild(upgradeGraphic);
			if (alternateBackground != null)
				BGPurchased.background.LoadFromGraphicName(alternateBackground);
		}

		public UpgradeDef UpgradeDef
		{
			get { return upgradeDef; }
		}

		void DoubleClicked()
		{
			if (OnDoubleClick != null)
			{
				OnDoubleClick(upgradeDef);
			}
		}

		public void PurchaseButtonClicked()
		{
			// A click that comes within 0.5 of a single click raises only OnDoubleClick. Until the
			// timer clears the flag, any further click also counts as a double click.
			if (nextClickDouble)
			{
				DoubleClicked();
				return;
			}
			nextClickDouble = true;
			clickTimer.Start(0.5f, () =>
			{
				nextClickDouble = false;
			});

			if (OnClick != null)
			{
				OnClick(upgradeDef);
			}
		}

		public void Init(Hero hero, UpgradeDef def)
		{
			this.hero = hero;

			// The graphic is reloaded only when a different upgrade is bound.
			if (this.upgradeDef != def)
			{
				upgradeGraphic.SetGraphicByID(def.Graphic);
			}

			this.upgradeDef = def;

			upgradeGraphic.X = -upgradeGraphic.MaxWidth / 2;
			upgradeGraphic.Y = -upgradeGraphic.MaxHeight / 2;

			if (!def.IsPurchased)
			{
				backgroundHolder.addChild(purchaseButton);
			}
			else
			{
				backgroundHolder.removeChild(purchaseButton);
			}

			purchaseButton.MouseEnabled = !def.IsPurchased;
			backgroundHolder.removeChild(BGPurchased);
			if (def.IsPurchased)
				backgroundHolder.addChild(BGPurchased);

			BGPurchased.Alpha = 1f;
			// Moving the graphic to the last child index keeps it above the children added before
			// this call.
			setChildIndex(upgradeGraphic, NumChildren - 1);

			SetBGPurchasedIcon();
		}

		public void SetBGPurchasedIcon()
		{
			BGPurchased.DisabledFrame = 2;
			BGPurchased.NormalFrame = 2;
			BGPurchased.HoverFrame = 2;
			BGPurchased.background.gotoAndStop(2);
		}

		public void SetPurchaseButtonState(double gold)
		{
			this.gold = gold;
			// Buying needs both enough gold for the final cost and the required level. The icon is
			// greyed only for an unbought upgrade whose level is not met, so a lack of gold greys
			// just the button.
			bool canPurchase = gold >= upgradeDef.GetFinalCost(controller.ActiveCampaignData);
			canPurchase &= upgradeDef.MeetsRequiredLevel(controller.ActiveCampaignData);
			purchaseButton.background.GetSprite().Greyscale = !canPurchase;
			upgradeGraphic.Contents.GetSprite().Greyscale = !upgradeDef.IsPurchased && !upgradeDef.MeetsRequiredLevel(controller.ActiveCampaignData);

			// The pulsing flag stops the glow from being added, or the tween restarted, on every
			// refresh.
			if (canPurchase && !upgradeDef.IsPurchased)
			{
				if (!pulsing)
					StartBackgroundPulse();
			}
			else
			{
				if (pulsing)
					StopBackgroundPulse();
			}
		}

		public void StartBackgroundPulse()
		{
			pulsing = true;

			addChild(backgroundGlow);

			// Alpha follows sin(t) as t runs from 0 to 2π over the tween's span of 2. It reaches 1
			// at π/2 and 0 at π, and sin is negative from π to 2π.
			pulseTween.Init((t) => { backgroundGlow.Alpha = (float)Math.Sin(t); },
				SimpleTween.EaseLinear,
				0,
				Mathf.PI * 2f,
				2,
				false);
			// When a cycle ends, ContinuePulse starts the same tween again, so the pulse repeats
			// until StopBackgroundPulse stops it.
			pulseTween.OnFinish = ContinuePulse;
		}

		public void ContinuePulse()
		{
			pulseTween.Init((t) => { backgroundGlow.Alpha = (float)Math.Sin(t);},
				 SimpleTween.EaseLinear,
				 0,
				 Mathf.PI * 2f,
				 2,
				 false);
		}

		public void StopBackgroundPulse()
		{
			pulsing = false;
			pulseTween.Stop();
			removeChild(backgroundGlow);
		}
	}
}
