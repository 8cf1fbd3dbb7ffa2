/*
 * Base class for gamepad-selectable wrappers around a game object of type T. It holds the wrapped
 * object and a highlight drawable that subclasses may detach or move elsewhere. Input and
 * selection handling are left abstract.
 */
using UnityGameEngine.GamePad;
using UnityGameEngine.Display;
using UnityEngine;

namespace CrusadersGame.GamePad
{
	public abstract class GamepadElement<T> : Drawable, IGamepadElement where T : class
	{
		public T ParentObject;

		protected Drawable highlight = new Drawable("ConsoleHeroCircleHover");

		public abstract bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector);

		public abstract bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode);

		public abstract bool OnGamepadSelectionChanged(bool wasSelected);

		public GamepadElement()
		{
			this.addChild(this.highlight);
		}

		/// <summary>
		/// Subclasses dereference ParentObject in their handlers, so Init must run first. The
		/// object is named from the runtime type, e.g. a Monster instance gives "GamepadMonster".
		/// </summary>
		public virtual void Init(T parentObject)
		{
			this.ParentObject = parentObject;
			SetGameObjectName("Gamepad" + parentObject.GetType().Name);
		}
	}
}
