/*
 * A clickable tile for one adventure objective. It shows the adventure's icon inside a frame, adds
 * a check mark once the objective is complete, and shows a lock with greyscale art while it cannot
 * be started. Event adventures also get a token-cost badge. The constructor builds the fixed
 * children and sends clicks on the frame or lock to OnClick. Init is called once per adventure,
 * and each time it removes the conditional children before adding them back, so a reused box never
 * keeps overlays from its previous adventure. GetAdventureDef returns whatever the last Init
 * stored.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.GameUtils; 
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;
using CrusadersGame.User;
using CrusadersGame.Dialogs.CardUpgrade;

namespace CrusadersGame.Dialogs.CampaignSelect
{
	public class CampaignObjectiveDisplayBox : Drawable
	{
		public Action<CampaignObjectiveDisplayBox> OnClick;

		private AdventureDef AdventureDef;
		 
		private Drawable border = new Drawable("UI_CampaignObjectiveBoxFrames");
		private UniformScaledGraphic locked = new UniformScaledGraphic("UI_LockIcon", 36, 36, 1);
		private UniformScaledGraphic icon = new UniformScaledGraphic(48, 48, 1);
		private UniformScaledGraphic checkMark = new UniformScaledGraphic("SingleCheckIcon", 36, 36, 1);
		private UniformScaledGraphic eventCurrencyIcon = new UniformScaledGraphic(24, 24, 1);
		private Drawable eventCurrencyCost = new Drawable();
		private Drawable eventCurrencyCostShadow = new Drawable();

		public CampaignObjectiveDisplayBox()
		{
			eventCurrencyCostShadow.SetTint(Color.black);

			addChild(icon);

			addChild(border);

			// The check mark is drawn on top of the frame; turning off its mouse handling keeps it
			// from taking clicks meant for the frame.
			checkMark.MouseEnabled = false;

			border.X = 24;
			border.Y = 24;

			locked.X = 6;
			locked.Y = 6;

			// Places the token icon so that its maximum box ends at the frame's width and height,
			// which puts it in the bottom-right corner.
			eventCurrencyIcon.X = border.Width - eventCurrencyIcon.MaxWidth;
			eventCurrencyIcon.Y = border.Height - eventCurrencyIcon.MaxHeight;

			// Only the lock and the frame raise OnClick, so a locked tile still reports clicks and
			// the listener decides what to do.
			locked.Events.MouseClick += MouseClick;
			border.Events.MouseClick += MouseClick;
		}

		private void MouseClick(Drawable e)
		{
			if (OnClick != null)
				OnClick(this);
		}

		public void Init(AdventureDef AdventureDef)
		{
			this.AdventureDef = AdventureDef;

			icon.SetGraphicByID(AdventureDef.GraphicID, 1);

			border.gotoAndStop(0);

			// Removing the check mark first and adding it only when Complete > 0 clears a stale
			// mark when the box is reused.
			removeChild(checkMark);
			if(AdventureDef.ObjectiveStatus.Complete > 0)
			{
				addChild(checkMark);
			}

			// Icon, lock and frame all switch together: they go grey exactly when the objective
			// cannot start.
			icon.Contents.GetSprite().Greyscale = !AdventureDef.ObjectiveStatus.CanStart;
			locked.Contents.GetSprite().Greyscale = !AdventureDef.ObjectiveStatus.CanStart;
			border.GetSprite().Greyscale = !AdventureDef.ObjectiveStatus.CanStart;

			removeChild(locked);
			if(!AdventureDef.ObjectiveStatus.CanStart)
			{
				addChild(locked);
			}

			// The cost badge is torn down on every Init and rebuilt only for event adventures.
			removeChild(eventCurrencyIcon);
			removeChild(eventCurrencyCostShadow);
			removeChild(eventCurrencyCost);

			if(AdventureDef.EventID.HasValue)
			{
				addChild(eventCurrencyIcon);
				// The shadow is added before the text so it draws underneath it.
				addChild(eventCurrencyCostShadow);
				addChild(eventCurrencyCost);

				SpecialEvent.SpecialEventHandler handler = CrusadersGame.User.UserData.Instance.SpecialEvents.GetEvent(AdventureDef.EventID.Value);

				eventCurrencyIcon.SetGraphicByID(handler.EventToken.GraphicID, 1);

				// EventTokenCost.Value throws if the cost is null, so this branch requires a cost
				// whenever EventID is set.
				eventCurrencyCost.SetText("x" + Utils.FormatNumber(AdventureDef.EventTokenCost.Value), "Verdana10");

				eventCurrencyCostShadow.SetText(eventCurrencyCost.GetText(), "Verdana10");

				// Right-aligns the cost to the frame and lifts it 2 px off the bottom. For
				// example, a frame width of 100 and a text width of 20 give X = 80.
				eventCurrencyCost.X = border.Width - eventCurrencyCost.TextWidth;
				eventCurrencyCost.Y = border.Height - (eventCurrencyCost.TextHeight + 2);

				// The black copy sits 1 px right and 1 px down, which makes a drop shadow.
				eventCurrencyCostShadow.X = eventCurrencyCost.X + 1;
				eventCurrencyCostShadow.Y = eventCurrencyCost.Y + 1;
			}

		}

		public AdventureDef GetAdventureDef()
		{
			return AdventureDef;
		}


	}
}
