/*
 * Placeholder for the chests entry of the console menu. It shows one line of text and reports
 * itself not enterable, so selecting it leaves focus on the menu buttons. It offers no gamepad
 * elements and handles no input.
 */
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
public class ConsoleModalChestPanel : ConsoleModalPanel
{	
	private Drawable placeholder = new Drawable();
	
	public ConsoleModalChestPanel()
	{
		placeholder.SetText("This is a chest panel! Look at all these chests!", "Verdana12");
		addChild(placeholder);
	}

	public override bool Enterable { get { return false; } }

	public override void Init(CrusadersGameController controller)
	{
		
	}
	
    /// <summary>
    /// Does nothing, so the placeholder text stays where addChild placed it.
    /// </summary>
    public override void Layout(int width, int height)
    {
        
    }
	
	#region gamepad
	
	public override IGamepadElement[] GetAllGamepadElements()
	{
		return new IGamepadElement[0];
	}

	public override IGamepadElement GetDefaultGamepadElement()
	{
		return null;
	}

	public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
	{
		return false;
	}

	public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
	{
		return false;
	}

	#endregion
}
}
