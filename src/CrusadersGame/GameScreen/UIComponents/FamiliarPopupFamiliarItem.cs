/*
 * Draws one familiar's cell in the familiar popup: a 64×64 icon in an item box and a small task
 * icon in the lower-left. Unowned familiars get a lock overlay and a Buy button, owned ones an
 * Unassign button. An invisible hit box over the icon shows a tooltip on hover and starts a drag
 * on press. Purchases, slot placement and dragging are all passed to the parent popup. Init sets
 * the cell's state from a FamiliarDef and registers the cell as that def's AssignmentChanged
 * callback, so an assignment change re-runs Init and refreshes the task icon and buttons.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;

using CrusadersGame.Defs;
using CrusadersGame.Dialogs;

namespace CrusadersGame.GameScreen.UIComponents
{
	public class FamiliarPopupFamiliarItem : Drawable
	{
		private FamiliarPopup parentPopup;

		private Drawable background = new Drawable("UI_Inventory_ItemBox");
		private UniformScaledGraphic familiarIcon = new UniformScaledGraphic(64, 64);
		
		private UniformScaledGraphic taskIcon = new UniformScaledGraphic(22, 22);

		private DrawableButton unassignButton  = new DrawableButton("Button_Blue", string.Empty);
		private DrawableButton buyButton = new DrawableButton("Button_Green", string.Empty);

		//a ghetto way to expand the touch area of the icon since it is not a button
		private Drawable clickRegion = new Drawable();
		
		private Drawable locked = new Drawable("Icon_UI_Lock");

		protected FamiliarDef def;

		private ToolTipData toolTipData;

		private ColoredGameToolTip coloredGameToolTip = new ColoredGameToolTip ();
	
		public FamiliarPopupFamiliarItem(FamiliarPopup parentPopup)
		{
			this.parentPopup = parentPopup;

			background.NineRect = Drawable.DefaultNineRect;
			background.Width = 64;
			background.Height = 64;
			addChild(background);
			
			addChild(familiarIcon);
			addChild(taskIcon);
			unassignButton.MatchTextSize = false;
			unassignButton.SetWidth(64);
			unassignButton.SetButtonText("Unassign", "Verdana9", "left");
			// Both buttons sit one pixel below the 64-pixel box at the same spot, and Init keeps
			// only one of them attached.
			unassignButton.Y = background.Height+1;
			unassignButton.OnClick += UnassignClicked;
			
			buyButton.MatchTextSize = false;
			buyButton.SetWidth(64);
			buyButton.SetButtonText("Buy", "Verdana9", "left");
			buyButton.Y = background.Height+1;
			buyButton.OnClick += BuyClicked;
			
			taskIcon.X = 2;
			// Bottom-left corner with a 2-pixel inset: 64 - 22 - 2 puts the task icon at y 40.
			taskIcon.Y = background.Height - taskIcon.MaxHeight - 2;

			// A solid box the size of the icon's maximum, then made fully transparent, so it
			// covers the icon without being seen.
			clickRegion.GetSprite().SetAsBox(familiarIcon.MaxWidth, familiarIcon.MaxHeight, Color.black, Color.black);
			clickRegion.Alpha = 0;

			locked.X = background.Width - locked.Width - 2;
			locked.Y = background.Height - locked.Height - 2;

			addChild(clickRegion);

			// One ToolTipData is reused and rebuilt from the current def on every hover.
			toolTipData = new ToolTipData(parentPopup.GameController);
			clickRegion.Events.MouseEnter += ShowToolTip;
			clickRegion.Events.MouseExit += HideToolTip;

			clickRegion.Events.MouseDown += MouseDown;
		}
		
		/// <summary>
		/// A gem price opens a confirmation dialog anchored at the button. Otherwise a premium item
		/// ID other than -1 opens the package deals dialog. With neither, the click does nothing.
		/// </summary>
		private void BuyClicked()
		{
			if(def.GemCost > 0)
				GameDialogs.Instance.ShowConfirmPurchaseFamiliarDialog(def, buyButton.ScreenX, buyButton.ScreenY, BuyCallback);
			else if(def.PremiumItemID != -1)
				parentPopup.GameController.UserData.PackageDealsHandler.ShowPackageDealsDialogByPremiumID(def.PremiumItemID);
		}
		
		/// <summary>
		/// Only an accepted confirmation buys, by ID, through the parent popup.
		/// </summary>
		private void BuyCallback(bool accept)
		{
			if(accept)
				parentPopup.BuyFamiliar(def.ID);
		}
		
		private void UnassignClicked()
		{
			parentPopup.FamiliarDisplay.PlaceInEmptySlot(def);
		}
		
		/// <summary>
		/// Only owned familiars start a drag; presses on unowned ones are ignored.
		/// </summary>
		private void MouseDown(Drawable e)
		{
			if(def.Owned)
				parentPopup.BeginDrag(def);
		}
		
		public FamiliarDef Def { get { return def; } }
		
		/// <summary>
		/// Resets the owned-state look first (no lock, Unassign attached, Buy removed, colour
		/// icon), so a reused cell drops the previous familiar's state, then applies the unowned
		/// overrides.
		/// </summary>
		public void Init(FamiliarDef fam)
		{
			this.def = fam;
			familiarIcon.SetGraphicByID(fam.GraphicID);
				
			removeChild(locked);
			addChild(unassignButton);
			removeChild(buyButton);
			
			familiarIcon.Greyscale = false;
			
			if(!def.Owned)
			{
				addChild(locked);
				removeChild(unassignButton);
				addChild(buyButton);
				
				familiarIcon.Greyscale = true;
			}
			// Assignment with = replaces any earlier callback on this def, so only the cell most
			// recently initialised with it is notified.
			fam.AssignmentChanged = AssignmentChanged;
			unassignButton.Enabled = true;
			
			switch(fam.Assignment)
			{
			case FamiliarDef.AssignmentType.Clicks:
				taskIcon.SetGraphicByName("Icon_SelfDPS");
				break;
			case FamiliarDef.AssignmentType.Seat:
				taskIcon.SetGraphicByName("Icon_UpgradeAbility");
				break;
			case FamiliarDef.AssignmentType.Ultimates:
				taskIcon.SetGraphicByName("Icon_UnlockUltimate");
				break;
			// With no assignment there is nothing to unassign, so the task icon is cleared and
			// Unassign is disabled.
			case FamiliarDef.AssignmentType.None:
				taskIcon.Clear();
				unassignButton.Enabled = false;
				break;
				default:
				break;
			}

			buyButton.Enabled = true;
		
		}
		/// <summary>
		/// The passed def is ignored; the cell re-runs Init with its own stored def.
		/// </summary>
		private void AssignmentChanged(FamiliarDef def){
			Init (this.def);
		}

		private void ShowToolTip(Drawable e)
		{	
			toolTipData.BuildFrom (def);
			coloredGameToolTip.Init (toolTipData,"center",false);
			coloredGameToolTip.SetBackground ("BGThin");			
			coloredGameToolTip.SetArrow (true,"ToolTip_AboveArrow");
			coloredGameToolTip.SetGarnishes (true,true);
			// Places the tooltip above the cell, horizontally centred on the icon (its screen X
			// plus half of 64) and at the cell's top edge.
			coloredGameToolTip.Show (DialogManager.Instance.GetUILayer(), familiarIcon.ScreenX+(int)(familiarIcon.MaxWidth/2), ScreenY, ColoredGameToolTip.Position.Above);
		}

		private void HideToolTip(Drawable e)
		{
			coloredGameToolTip.Hide();
		}
	}
}
