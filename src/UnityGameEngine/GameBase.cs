using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GameScreenController;


namespace UnityGameEngine
{
	/// <summary>
	/// The base class owns the root and the screen layers, and drives the active screen each frame.
	/// </summary>
	public abstract class GameBase
	{
		// the main screen controller
		protected ScreenController screenController;

		// the main root graphic to add ui objects to
		protected Drawable root;

		protected Drawable UILayer = new Drawable();
		protected Drawable TutorialLayer = new Drawable();
		protected Drawable OverLayer = new Drawable();
		protected Drawable GamepadLayer = new Drawable();

		/// <summary>
		/// Leaves root and the screen controller null; Update and ResolutionChanged check for this.
		/// </summary>
		public GameBase()
		{

		}

		public GameBase(Drawable root)
		{
			this.root = root;
			// create our screen controller
			screenController = new ScreenController(this);

		// The layers are added in this fixed order, so OverLayer is always the last child of root.
		// The dialog manager gets every layer except GamepadLayer.
		root.addChild(UILayer);
		root.addChild(TutorialLayer);
		root.addChild(GamepadLayer);
		root.addChild(OverLayer);

			// Update runs every frame from here until the game removes it.
			EnterFrameManager.Instance.Add(this, Update);

			// set the dialog manager to use our layers
			DialogManager.Instance.SetUILayer(UILayer);
			DialogManager.Instance.SetTutorialLayer(TutorialLayer);
			DialogManager.Instance.SetOverLayer(OverLayer);
			DialogManager.Instance.Enable();
		}

		public Drawable GetUILayer()
		{
			return UILayer;
		}

		public Drawable GetTutorialLayer()
		{
			return TutorialLayer;
		}

		public Drawable GetOverLayer()
		{
			return OverLayer;
		}

		public Drawable GetGamepadLayer()
		{
			return GamepadLayer;
		}

		public Drawable Root
		{
			get { return root; }
		}

		/// <summary>
		///  main game loop - updates the active screen controller
		/// </summary>
		public virtual void Update(float timeElapsed)
		{
			// update the active screen controller
			if (screenController != null)
			{
				screenController.Update(timeElapsed);
			}
		}

		public virtual void ReadGlobalTriggers(Dictionary<string,object> details)
		{

		}

		public virtual void ResolutionChanged(int width, int height)
		{
			// change our root
			if (screenController != null && screenController.ActiveScreen != null)
			{
				screenController.ActiveScreen.Resize(width, height);
			}
			// Dialogs are resized even when no screen is active.
			DialogManager.Instance.ResolutionChanged(width, height);
		}

		public virtual void Closing()
		{

		}
	}
}
