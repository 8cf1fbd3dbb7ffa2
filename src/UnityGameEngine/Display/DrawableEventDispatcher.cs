/*
 * Holds the mouse and activation events of one Drawable and raises them, always passing that owner
 * Drawable as the handler argument. Input code calls a Fire method, which checks for subscribers
 * and invokes the event, so firing with no listeners does nothing. Roll-over and roll-out events
 * are private and reached only through Add and Remove methods, which after each change report to
 * the owner, through SetHasMouseRollListeners, whether either roll event still has a handler.
 */
using System;

namespace UnityGameEngine.Display
{
	public class DrawableEventDispatcher
	{
		/// <summary>
		/// Set once in the constructor and passed to every handler as the sender.
		/// </summary>
		private Drawable parentDrawable;

		public DrawableEventDispatcher(Drawable parentDrawable)
		{
			this.parentDrawable = parentDrawable;
		}

		public delegate void EventHandler(Drawable e);

		/// <summary>
		/// Raised only by the private OnMouseOver; there is no public Fire method for it.
		/// </summary>
		public event EventHandler MouseMove;

		public event EventHandler MouseUp;

		public event EventHandler MouseDown;

		public event EventHandler MouseExit;

		public event EventHandler MouseEnter;

		/// <summary>
		/// Private so handlers can only be added through AddMouseRollOver and RemoveMouseRollOver,
		/// which keep the owner's roll-listener flag in step.
		/// </summary>
		private event EventHandler MouseRollOver;

		private event EventHandler MouseRollOut;

		public delegate void FlickEventHandler(Drawable e,
		                                       UnityEngine.Vector2 velocity);

		public event FlickEventHandler MouseFlick;

		public event EventHandler MouseClick;

		public event EventHandler ContainerMouseClick;

		public event EventHandler Activated;

		public event EventHandler Deactivated;

		public delegate void MouseWheelEventHandler(Drawable e, float velocity);

		public event MouseWheelEventHandler MouseWheel;

		public void FireActivated()
		{
			if (Activated != null)
			{
				Activated(parentDrawable);
			}
		}

		public void FireDeactivated()
		{
			if (Deactivated != null)
			{
				Deactivated(parentDrawable);
			}
		}
	
		public void FireMouseDown()
		{
			if (MouseDown != null)
			{
				MouseDown(parentDrawable);
			}
		}
	
		public void FireMouseUp()
		{
			if (MouseUp != null)
			{
				MouseUp(parentDrawable);
			}
		}
	
		/// <summary>
		/// Raises MouseEnter, not MouseMove.
		/// </summary>
		public void FireMouseOver()
		{
			if (MouseEnter != null)
			{
				MouseEnter(parentDrawable);
			}
		}
	
		public void FireMouseExit()
		{
			if (MouseExit != null)
			{
				MouseExit(parentDrawable);
			}
		}

		public void FireMouseWheel(float velocity)
		{
			if (MouseWheel != null)
			{
				MouseWheel(parentDrawable, velocity);
			}
		}

		public void AddMouseRollOver(EventHandler handler)
		{
			MouseRollOver += handler;
			// The flag covers both roll events: removing the last roll-over handler still leaves
			// it true while a roll-out handler is attached.
			parentDrawable.SetHasMouseRollListeners(MouseRollOver != null || MouseRollOut != null);
		}

		public void RemoveMouseRollOver(EventHandler handler)
		{
			MouseRollOver -= handler;
			// Removing a handler that was never added leaves the event unchanged, but the flag is
			// still recomputed.
			parentDrawable.SetHasMouseRollListeners(MouseRollOver != null || MouseRollOut != null);
		}

		public void AddMouseRollOut(EventHandler handler)
		{
			MouseRollOut += handler;
			parentDrawable.SetHasMouseRollListeners(MouseRollOver != null || MouseRollOut != null);
		}

		public void RemoveMouseRollOut(EventHandler handler)
		{
			MouseRollOut -= handler;
			parentDrawable.SetHasMouseRollListeners(MouseRollOver != null || MouseRollOut != null);
		}

		public void FireMouseRollOver()
		{
			if (MouseRollOver != null)
			{
				MouseRollOver(parentDrawable);
			}
		}
		
		public void FireMouseRollOut()
		{
			if (MouseRollOut != null)
			{
				MouseRollOut(parentDrawable);
			}
		}
	
		/// <summary>
		/// Private counterparts of the Fire methods; this one raises MouseMove.
		/// </summary>
		private void OnMouseOver() {
			if (MouseMove != null) {
				MouseMove(parentDrawable);
			}
		}
		private void OnMouseUp() {
			if (MouseUp != null) {
				MouseUp(parentDrawable);
			}
		}
		private void OnMouseDown() {
			if (MouseDown != null) {
				MouseDown(parentDrawable);
			}
		}

		private void OnMouseExit() {
			if (MouseExit != null) {
				MouseExit(parentDrawable);
			}
		}

		private void OnMouseEnter() {
			if (MouseEnter != null) {
				MouseEnter(parentDrawable);
			}
		}

		


		/// <summary>
		/// Handlers get the flick velocity along with the owner.
		/// </summary>
		public void FireMouseFlick(UnityEngine.Vector2 velocity)
		{
			if (MouseFlick != null)
			{
				MouseFlick(parentDrawable, velocity);
			}
		}


		public void FireMouseClick()
		{
			if (MouseClick != null)
			{
				MouseClick(parentDrawable);
			}
		}

		public void FireContainerMouseClick()
		{
			if (ContainerMouseClick != null)
			{
				ContainerMouseClick(parentDrawable);
			}
		}
	}
}
