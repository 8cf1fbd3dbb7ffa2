/*
 * Promo panel showing a special event's buff: its title, description and icon, with one pooled
 * champion entry for each of the event's heroes in a row near the bottom. Init reads everything
 * from the event and rebuilds the champion entries. Layout needs the event stored by Init, because
 * it divides the width by the event's hero count.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.CampaignSelect;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using CrusadersGame.SpecialEvent;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Promo
{
	public class BuffDisplay : Drawable
	{
		private CrusadersGameController controller;
		private SpecialEventHandler specialEvent;
		private ObjectPool<ChampionBuffDisplay, CrusadersGameController> buffPool = new ObjectPool<ChampionBuffDisplay,CrusadersGameController>();

		protected UnderTitledPanel panel = new UnderTitledPanel();

		protected Drawable background = new Drawable("FancyInnerContainerBox");

		protected Drawable titleText = new Drawable();
		protected Drawable explanation = new Drawable();
		protected UniformScaledGraphic icon = new UniformScaledGraphic(75, 75, 1); 
		protected Drawable hoverText = new Drawable();
		protected List<ChampionBuffDisplay> championBuffs = new List<ChampionBuffDisplay>();

		public BuffDisplay()
		{
			background.NineRect = Drawable.DefaultNineRect;
			titleText.SetText("Unique Chest!","Tiamat20");
			hoverText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("mini_event_promo_dialog_hover_prompt"), "Verdana12","left");

			if (GameSettings.IsConsole)
				hoverText.SetText(hoverText.GetText(), "Tiamat14", "left");

			addChild(background);
			addChild(titleText);
			addChild(explanation);
			addChild(hoverText);
			addChild(icon);

			isGamepadTraversible = true;
		}

		public void Init(CrusadersGameController controller, SpecialEventHandler specialEvent)
		{
			this.controller = controller;
			this.specialEvent = specialEvent;

			// Without buff info, Init returns after storing the event, so text, icon and champion
			// entries from a previous Init remain.
			if (specialEvent.BuffInfo == null)
				return;

			var buffInfo = specialEvent.BuffInfo;

			titleText.SetText(buffInfo.Title,"Tiamat20");
			explanation.SetText(buffInfo.Desc, "Verdana14", "center", .75f);

			if (GameSettings.IsConsole)
				explanation.SetText(explanation.GetText(), "Tiamat14", explanation.GetAlignment());

			if (buffInfo.BuffID != null)
			{
				var buff = CrusadersGameDataSet.Instance.GetBuffDefByID(buffInfo.BuffID.Value);
				icon.SetGraphicByID(buff.Graphic);
			}

			// Entries from a previous Init go back to the pool before new ones are taken, so
			// repeated Init calls do not pile up children.
			foreach (var buff in championBuffs)
			{
				removeChild(buff);
				buffPool.ReturnObject(buff);
			}

			championBuffs.Clear();
			foreach (var hero in specialEvent.Heroes)
			{
				var buff = buffPool.GetNextObject(controller);
				buff.Init(specialEvent, hero);
				// Inserted at the explanation's index, so the entries sit below the explanation,
				// hover text and icon in draw order.
				addChildAt(buff, getChildIndex(explanation));
				championBuffs.Add(buff);
			}
		}

		public void Layout(int width, int height)
		{
			background.Width = width;
			background.Height = height;

			titleText.X = (background.Width - (titleText.TextWidth + 10 + icon.MaxWidth)) / 2;
			titleText.Y = 10;
			titleText.CenterHorizontallyOn(background);
			
			// The icon follows the title on its right, 10 pixels after the title text.
			icon.X = titleText.X + titleText.TextWidth + 10;
			icon.CenterVerticallyOn(titleText);

			explanation.TextAreaWidth = width - 20;
			explanation.ReSetText();
			explanation.CenterHorizontallyOn(background);
			explanation.X = 10;
			explanation.Y = titleText.Y + titleText.TextHeight + 5;
			
			hoverText.X = (background.Width - hoverText.TextWidth) / 2;
			hoverText.Y = background.Height - hoverText.TextHeight - 2;


			int resetBtnDelta = 30;
			// The row of champion entries sits this far above the hover text, which is nearer on
			// console.
			if (GameSettings.IsConsole)
				resetBtnDelta = 10;

			// One more column than heroes. Example: width 400 with 3 heroes gives 100-wide
			// columns.
			int columnWidth = (int)(background.Width / (specialEvent.Heroes.Count + 1));
			championBuffs.RepeatObjectsHorizontally(columnWidth, columnWidth, y: (int)hoverText.Y - resetBtnDelta);
		}
	}
}
