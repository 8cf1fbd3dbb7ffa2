/*
 * Shows the centre panel of the formation wheel for one hero. The panel holds the hero's picture,
 * name, a status line and gamepad A and Y prompts. Each Init call clears the optional children and
 * picks one of three states: locked, unlocked but not recruited (Level 0), or recruited. It then
 * adds the children for that state and calls Layout, which reads goldIcon.HasParent to choose
 * between the plain status line and the cost row. Loading the picture is deferred: Init stores a
 * delegate and Load runs it, so Load does nothing before the first Init.
 */
using System;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using UnityGameEngine.Display.LiveEffects;
using UnityGameEngine.GamePad;

namespace CrusadersGame.GamePad
{
	public class FormationWheelCenterDisplay : Drawable
	{
		/// <summary>
		/// Holds the picture load for the hero from the most recent Init, so repeated Load calls
		/// reload that hero's graphic.
		/// </summary>
		private Action LoadGraphicCall;

		private Drawable heroGraphic = new Drawable();

		private DropShadowText title = new DropShadowText();

		private DropShadowText desc = new DropShadowText();

		private DropShadowText descRight = new DropShadowText();

		private UniformScaledGraphic goldIcon = new UniformScaledGraphic("Icon_GoldButton", 128, 128, 1f);

		private ConsoleButton contextButtonA = new ConsoleButton();

		private ConsoleButton contextButtonY = new ConsoleButton();

		private readonly string titleFont = "Tiamat36";

		private readonly string descFont = "Tiamat26";

		private ConsoleButtonData cmbRecruit = new ConsoleButtonData(GamepadButton.A, "$Recruit", "Tiamat20", new Int32?(32), null);

		private ConsoleButtonData cmbSwap = new ConsoleButtonData(GamepadButton.A, "$Swap", "Tiamat20", new Int32?(32), null);

		private ConsoleButtonData cmbUnbench = new ConsoleButtonData(GamepadButton.A, "$Unbench", "Tiamat20", new Int32?(32), null);

		private ConsoleButtonData cmbBench = new ConsoleButtonData(GamepadButton.A, "$Bench", "Tiamat20", new Int32?(32), null);

		private ConsoleButtonData cmbSeat = new ConsoleButtonData(GamepadButton.Y, "$Cycle Seat", "Tiamat20", new Int32?(32), null);

		public FormationWheelCenterDisplay()
		{
			// The picture, title and status line stay attached for the object's lifetime. The
			// buttons and the gold cost row are attached per Init.
			addChild(heroGraphic);
			addChild(title);
			addChild(desc);
		}

		public void Load()
		{
			if (LoadGraphicCall != null)
			{
				LoadGraphicCall();
			}
		}
		public void Init(Hero hero, CrusadersGameController controller, bool benchHero, bool disabled, bool swappable)
		{
			LoadGraphicCall = delegate ()
			{
				heroGraphic.LoadFromGraphicID(hero.Def.Graphic);
			};
			heroGraphic.Tint = Color.white;
			heroGraphic.Greyscale = false;

			title.SetText(hero.Def.Name, titleFont, "left");

			// Children from the previous Init are removed first, so prompts or a cost row from
			// another hero don't remain. Layout relies on goldIcon.HasParent reflecting only the
			// current state.
			removeChild(contextButtonA);
			removeChild(contextButtonY);
			removeChild(descRight);
			removeChild(goldIcon);

			if (disabled)
			{
				desc.SetText("Unlocks at", descFont, "left");
				descRight.SetText(hero.LevelCost.FormatBigNumber(), descFont, "left");
				// A locked hero is drawn darkened and greyscale. Both values are reset to white
				// and false at the top of Init, so the next hero isn't left dark.
				heroGraphic.Tint = new Color(0.2f, 0.2f, 0.2f);
				heroGraphic.Greyscale = true;
				addChild(descRight);
				addChild(goldIcon);
			}
			else if (hero.Level == 0)
			{
				desc.SetText("Unlocked", descFont, "left");

				bool haveGold = controller.ActiveCampaignData.Gold >= hero.LevelCost;
				// When gold falls short, the cost is wrapped in braces, the button data is built
				// with Color.red, and the A button is disabled.
				string itemDesc = "$Recruit for [Icon_GoldButton]"
						+ (haveGold ? String.Empty : "{")
						+ hero.LevelCost.FormatBigNumber()
						+ (haveGold ? String.Empty : "}");
				cmbRecruit = new ConsoleButtonData(GamepadButton.A, itemDesc, "Tiamat20", new int?(32), Color.red);
				contextButtonA.Enabled = haveGold;
				contextButtonA.Init(cmbRecruit);
				addChild(contextButtonA);
			}
			else
			{
				contextButtonA.Enabled = true;
				// A hero on the field who isn't the bottom bar's selected hero offers Swap. A
				// benched hero offers Unbench, and the selected active hero offers Bench.
				if (!hero.Benched && hero != controller.GameScreen.UIController.BottomBar.SelectedHero)
				{
					contextButtonA.Init(cmbSwap);
				}
				else
				{
					contextButtonA.Init(hero.Benched ? cmbUnbench : cmbBench);
				}
				desc.SetText("Level " + hero.Level, descFont, "left");
				addChild(contextButtonA);
			}

			if (swappable)
			{
				contextButtonY.Init(cmbSeat);
				addChild(contextButtonY);
			}

			Layout();
		}
		private void Layout()
		{
			heroGraphic.X = 0f;
			heroGraphic.Y = 80f;

			// X = -width/2 centres each element on the panel's origin.
			title.X = -title.TextWidth / 2;
			title.Y = -150f;
			float nextY = title.Y + title.TextHeight + 2;

			if (!goldIcon.HasParent)
			{
				desc.X = -desc.TextWidth / 2;
				desc.Y = nextY;
			}
			else
			{
				// The cost row lays out desc, then a square icon as tall as the taller text, then
				// descRight, and centres the group. Example: widths 100 and 60 with icon 26 give
				// total 186, so desc.X = -93 and goldIcon.X = -93 + 100 + 3 = 10.
				float space = 3f;
				float iconSize = Mathf.Max(desc.TextHeight, descRight.TextHeight);
				float totalWidth = desc.TextWidth + iconSize + descRight.TextWidth;

				goldIcon.SetSize((int)iconSize, (int)iconSize, 1f);

				desc.X = -totalWidth / 2;
				goldIcon.X = desc.X + desc.TextWidth + space;
				descRight.X = goldIcon.X + goldIcon.MaxWidth - space;

				// Each row item is centred vertically within the icon-height band that starts at
				// nextY.
				desc.Y = nextY + (iconSize - desc.TextHeight) / 2;
				goldIcon.Y = nextY + (iconSize - goldIcon.MaxHeight) / 2;
				descRight.Y = nextY + (iconSize - descRight.TextHeight) / 2;
			}

			contextButtonA.X = -contextButtonA.Width / 2;
			contextButtonA.Y = heroGraphic.Y + 20;

			contextButtonY.X = -contextButtonY.Width / 2;
			// The Y prompt is always placed under the A prompt, whether or not the Y prompt is
			// attached.
			contextButtonY.Y = contextButtonA.Y + contextButtonA.Height;
		}
	}
}
