/*
 * Base class for panels hosted in the bottom bar. Init stores the campaign data, Show adds the
 * panel to a given parent and Hide detaches it, and isShown records which of the two ran last.
 * Layout, Clear and Update are empty virtual hooks for subclasses.
 */
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class BottomBarPanel : Drawable
	{
		protected ActiveCampaignData activeCampaignData;
		protected CrusadersGameController controller;

		protected bool isShown = false;

		public BottomBarPanel(CrusadersGameController gameController)
		{
			this.controller = gameController;
		}

		public CrusadersGameController GameController { get { return controller; } }

		public bool IsShown { get { return isShown; } }

		public virtual void Init(ActiveCampaignData activeCampaignData)
		{
			this.activeCampaignData = activeCampaignData;
		}

		public virtual void Layout(int width, int height)
		{

		}

		public virtual void Show(Drawable parentClip)
		{
			parentClip.addChild(this);
			isShown = true;
		}

		public virtual void Hide()
		{
			isShown = false;
			RemoveFromParent();
		}

		public virtual void Clear()
		{
		}

		public virtual void Update(float timeElapsed)
		{
		}
	}
}
