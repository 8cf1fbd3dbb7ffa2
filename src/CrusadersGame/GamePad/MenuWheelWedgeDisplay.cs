/*
 * Draws one menu wheel wedge's icon. A D-pad badge is added when the wedge's menu item is the left
 * or right hotkey in UserOptions. Init sets the icon by name, or by ID when no name is given.
 * OnLayoutFinished receives the direction to the wheel centre and the wedge thickness, and places
 * the badge from them.
 */
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GamePad
{
	public class MenuWheelWedgeDisplay : Drawable
	{
		private int menuItemID;

		private UniformScaledGraphic icon = new UniformScaledGraphic();

		private UniformScaledGraphic hotkeyIcon = new UniformScaledGraphic(40, 40, 1f);

		public MenuWheelWedgeDisplay()
		{
			addChild(icon);
		}

		public void Init(int menuItemID, string iconName = "", int iconID = -1)
		{
			this.menuItemID = menuItemID;

			int size = 64;

			icon.SetSize(size, size, 4f);
			// An empty name falls back to the ID, which defaults to -1.
			if(iconName != string.Empty)
				icon.SetGraphicByName(iconName);
			else
				icon.SetGraphicByID(iconID);

			// A 64-pixel icon at -32, -32 is centred on the wedge origin.
			icon.X = -size / 2;
			icon.Y = -size / 2;
		}

		public void OnLayoutFinished(Vector2 dirToCenter, float thickness)
		{
			// Layout the hotkey
			removeChild(hotkeyIcon);
			// The badge sheet comes from the current gamepad device, and the frame then selects
			// the D-pad direction.
			hotkeyIcon.SetGraphicByName(GamepadUtils.GamepadContextIcons.GetGamepadButtonIconsGraphic(GamepadManager.Instance.GamepadDevice));
			// Left is checked first, so an item matching both hotkeys shows the left badge. Items
			// matching neither return early and keep no badge, since it was removed just above.
			if (menuItemID == UserOptions.LeftDPadHotkey)
			{
				hotkeyIcon.Contents.gotoAndStop(GamepadUtils.GamepadContextIcons.GetIconSequence(GamepadButton.DPadLeft));
			}
			else if (menuItemID == UserOptions.RightDPadHotkey)
			{
				hotkeyIcon.Contents.gotoAndStop(GamepadUtils.GamepadContextIcons.GetIconSequence(GamepadButton.DPadRight));
			}
			else
			{
				return;
			}

			addChild(hotkeyIcon);

			dirToCenter = dirToCenter.normalized;
			float rotation = 58f * Mathf.Deg2Rad;

			// The badge is rotated 58 degrees from the centre direction, then pulled inward by
			// half its larger side. Example: thickness 80 gives a radius of 50, and a 40-pixel
			// badge ends 30 from the origin.
			Vector2 rotatedIconVec = Utils.RotatePoint(dirToCenter, rotation) * (thickness / 2 + 10f);
			Vector2 newP2 = rotatedIconVec - rotatedIconVec.normalized * Mathf.Max(hotkeyIcon.Width / 2, hotkeyIcon.Height / 2);

			hotkeyIcon.X = newP2.x - hotkeyIcon.MaxWidth / 2;
			hotkeyIcon.Y = newP2.y - hotkeyIcon.MaxHeight / 2;
		}
	}
}
