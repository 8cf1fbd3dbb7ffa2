/*
 * Contract that every console menu panel implements: whether the dialog may move gamepad focus
 * into it, Init with the controller each time it is shown, Layout to the content area's size, and
 * gamepad owner callbacks that return true when they consume input.
 */
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
public abstract class ConsoleModalPanel : Drawable, IGamepadElementOwner
{
	public abstract bool Enterable { get; }

	public abstract void Init(CrusadersGameController controller);

	public abstract void Layout(int width, int height);
	#region gamepad
	
	public abstract IGamepadElement[] GetAllGamepadElements();
	
	public abstract IGamepadElement GetDefaultGamepadElement();

	public abstract bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector);

	public abstract bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode);	
	#endregion
}
}
