/*
 * Shows a shop panel for entering a redeem code: a title, a description, a green Submit button,
 * and a box over which an IMGUI text field is drawn on each OnGUI call. OnGUI enables the button
 * only for codes of 16 to 19 characters. Clicking the button sends the code to
 * ServerRequests.RedeemCode. CheckResponse then either shows an error dialog or passes the
 * response to the loot handler, which reports the chest loot through OnCodeRedeemed. Layout must
 * run before OnGUI so the text box has a size and position.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Shop
{
	public class RedeemCodeDisplay : Drawable
	{
		private DrawableButton button = new DrawableButton("Button_SimpleGreen", string.Empty);

		private Drawable background = new Drawable("ContainerBox2");

		private Drawable textBackground = new Drawable("ContainerBox2");

		private Drawable titleText = new Drawable();

		private Drawable messageText = new Drawable();

		/// <summary>
		/// Callback given to ProcessChestLoot when a code is redeemed.
		/// </summary>
		public Action<List<UserLootHandler.ChestLootDetails>> OnCodeRedeemed;

		private string redeemText = string.Empty;

		/// <summary>
		/// Current contents of the text field. OnGUI writes it on each call and Reset empties it.
		/// </summary>
		public string redeemCode = "Test";

		public RedeemCodeDisplay()
		{
			background.NineRect = Drawable.DefaultNineRect;
			textBackground.NineRect = Drawable.DefaultNineRect;
			button.UseDropShadow = true;
			button.DropShadowTint = UIConstants.ButtonColors.GreenShadow;
			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("shop_dialog_redeem_code_title"), "Tiamat18", "left", 1f);
			messageText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("shop_dialog_redeem_code_desc"), "Verdana10", "left", 1f);
			button.OnClick = RedeemButtonClicked;
			button.SetButtonText("Submit", "Tiamat14", "left", 1f);
			addChild(background);
			addChild(titleText);
			addChild(messageText);
			addChild(button);
			addChild(textBackground);
			// Stays disabled until OnGUI sees a code of valid length.
			button.Enabled = false;
		}

		public void OnGUI()
		{
			// Clearing every text-field state background makes the IMGUI field transparent, so the
			// ContainerBox2 graphic shows beneath it.
			GUI.skin.textField.normal.background = null;
			GUI.skin.textField.active.background = null;
			GUI.skin.textField.onHover.background = null;
			GUI.skin.textField.hover.background = null;
			GUI.skin.textField.onFocused.background = null;
			GUI.skin.textField.focused.background = null;
			// IMGUI works in screen pixels while Drawables use 2D camera units, so the box is
			// multiplied by the camera scale. For example, scale 2 turns a 300×20 box at (10,50)
			// into a 600×40 rect at (20,100).
			float scale = EngineSettings.Default2DCamera.scale;
			Rect position = new Rect(textBackground.ScreenX * scale, textBackground.ScreenY * scale, textBackground.Width * scale, textBackground.Height * scale);
			// The field takes at most 19 characters. With the 16-character minimum below, only
			// lengths 16 to 19 enable Submit.
			redeemCode = GUI.TextField(position, redeemCode, 19);
			button.Enabled = (redeemCode.Length >= 16 && redeemCode.Length <= 19);
		}

		public void Layout(int width, int height)
		{
			background.Width = width;
			background.Height = height;
			titleText.X = background.X + 10f;
			titleText.Y = background.Y + 6f;
			messageText.X = titleText.X;
			messageText.Y = titleText.Y + titleText.TextHeight;
			button.SetWidth(80);
			// The text box takes the background width minus the 80 px button and 25 px. The button
			// is then centred horizontally in the space to its right.
			textBackground.Width = background.Width - button.Width - 25f;
			textBackground.Height = messageText.TextHeight + 8f;
			textBackground.X = titleText.X;
			// Centres the text box vertically between the message's bottom and the background's
			// bottom. For example, a message ending at 40, a background ending at 80 and a 20 px
			// box give Y = 40 + 10 = 50.
			textBackground.Y = messageText.Y + messageText.TextHeight + (background.Y + background.Height - messageText.TextHeight - messageText.Y - textBackground.Height) / 2f;
			button.X = textBackground.X + textBackground.Width + (background.X + background.Width - textBackground.X - textBackground.Width - button.Width) / 2f;
			button.Y = textBackground.Y + (textBackground.Height - button.Height) / 2f;
		}

		public void Reset()
		{
			button.Enabled = false;
			// The next OnGUI call re-evaluates the button from the empty code.
			redeemCode = string.Empty;
		}

		private void RedeemButtonClicked()
		{
			ServerRequests.Instance.RedeemCode(redeemCode, CheckResponse);
		}

		private void CheckResponse(Dictionary<string, object> response)
		{
			// No response at all gets a generic error message.
			if (response == null)
			{
				GameDialogs.Instance.ShowGenericConfirmationDialog("Something went wrong", string.Empty, "Ok", string.Empty, string.Empty, null, null, null, null, null, null);
			}
			else if (response.ContainsKey("okay") && !SafeRead.Bool(response, "okay"))
			{
				// Reached only when "okay" is present and false; a response without that key goes
				// to the success branch. The server's fail_message is shown when it is present.
				string failMessage;
				if (response.ContainsKey("fail_message"))
				{
					failMessage = SafeRead.GetString(response, "fail_message");
				}
				else
				{
					failMessage = "Something went wrong";
				}
				GameDialogs.Instance.ShowGenericConfirmationDialog(failMessage, string.Empty, "Ok", string.Empty, string.Empty, null, null, null, null, null, null);
			}
			else
			{
				// On success the loot handler reads the response as chest loot and passes the
				// resulting list to OnCodeRedeemed.
				CrusadersGame.User.UserData.Instance.LootHandler.ProcessChestLoot(response, OnCodeRedeemed);
			}
		}
	}
}
