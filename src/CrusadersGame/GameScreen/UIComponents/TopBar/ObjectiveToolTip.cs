/*
 * Shows an adventure's objective details as a drop-down panel that slides in from the right and
 * hides itself when the mouse leaves. Show places the panel so its right edge sits at the given x,
 * adds it to the dialog UI layer, builds the details panel, fits the clipping mask to the contents
 * and tweens the contents in. When the slide-in ends, the tooltip starts listening to global mouse
 * moves. Leaving both its own area and the caller's area starts Hide, which slides the contents
 * out. HideFinish then runs the caller's callback, detaches the tooltip and stops listening. The
 * showing flag stays set from Show until HideFinish.
 */
#region Using Statements
using System;
using CrusadersGame.Dialogs.CampaignSelect;
using CrusadersGame.Defs;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;
using UnityGameEngine.GamePad;
#endregion

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	public class ObjectiveToolTip : Drawable
	{		
		public Action OnSeeAll;
		
		private CrusadersGameController controller;
		private Drawable callerMouseArea;
		
		private CampaignObjectiveDetailsPanel detailsPanel = new CampaignObjectiveDetailsPanel();
		private Drawable resetText = new Drawable();
		private Drawable dropdownMask = new Drawable();
		private Drawable contents = new Drawable();
		private Action OnHide;
		
		private bool showing;
		private int backgroundWidth;
		private bool mouseMoveAdded;
		private float slideTime = 0.3f;
		
		public ObjectiveToolTip (CrusadersGameController controller)
		{
			this.controller = controller;
			
			// Clips the contents to the mask, so whatever is still off to the right during a slide
			// stays hidden.
			contents.SetMaskedBy(dropdownMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);
			dropdownMask.SetMask(DrawableMask.MaskTypes.NativeMask);
			dropdownMask.GetSprite().SetAsBox(410,500,Color.white,Color.white);
			contents.addChild(detailsPanel);
			resetText.TextAreaWidth = 360;
			resetText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("objective_tooltip_reset_help"),"Tiamat14","center",1);
			resetText.Y = 375;
			// Centres the 360-wide text in the 390-wide panel area: (390 - 360) / 2 = 15.
			resetText.X = (390-resetText.TextAreaWidth)/2;
			contents.addChild(resetText);
			
			addChild(dropdownMask);
			addChild(contents);
		}
		public DrawableButton StartButton { get { return detailsPanel.StartButton; } }
		
		public Vector2 Dimensions { get { return new Vector2(detailsPanel.CurrentWidth,detailsPanel.CurrentHeight); } }
		
		private SimpleTween slideInTween = new SimpleTween();
		
		private void SeeAllClicked()
		{
			if(OnSeeAll != null)
			{
				OnSeeAll();
			}
		}
		
		public void Show(int x,int y, AdventureDef AdventureDef, Drawable mouseArea = null, Action callback = null)
		{
			// Because showing is only cleared in HideFinish, a Show that arrives during the
			// slide-out is ignored as well.
			if(showing)
			{
				return;
			}
			backgroundWidth = 400;
			callerMouseArea = mouseArea;
			OnHide = callback;
			resetText.Visible = false;
			showing = true;
			// Puts the right edge of the 400-wide background at x, so x = 1000 gives X = 600.
			X = x-backgroundWidth;
			Y = y;
			DialogManager.Instance.GetUILayer().addChild(this);
			
			detailsPanel.SetupButton("See All Objectives","Tiamat14",200,80,SeeAllClicked);
			detailsPanel.Init(AdventureDef,true,false,390, 450);
			detailsPanel.SetupButton("See All Objectives","Tiamat14",200,80,SeeAllClicked);
			// Sizes the mask only after Init, so it matches the panel as it has just been laid
			// out.
			dropdownMask.GetSprite().SetAsBox((int)contents.Width,(int)contents.Height,Color.white,Color.white);
			
			contents.Y = 0;
			contents.X = backgroundWidth;
			
			detailsPanel.X = 10;
			
			// Moves contents.X from 400 to 0 over slideTime, which is 0.3 s.
			slideInTween.Init(fy => {contents.X = fy; },SimpleTween.EaseLinear,backgroundWidth,0,slideTime, false);
			slideInTween.OnFinish = SlideInFinished;
		}
		
		private void SlideInFinished()
		{
			// The flag keeps the handler from being subscribed a second time on a later slide-in.
			if(!mouseMoveAdded)
			{
				MouseUpdater.Instance.MouseMove += GlobalMouseMove;
				mouseMoveAdded = true;
			}
			GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.None);
		}
		
		private void GlobalMouseMove(Vector2 e)
		{
			// Nothing hides while a tween is running, or while the pointer is over the tooltip
			// itself.
			if(ScreenRect.Contains(e) || slideInTween.Active) return;
			if(callerMouseArea != null)
			{
				if(callerMouseArea.ScreenRect.Contains(e)) return;
			}
			
			Hide();
		}
		
		
		public void Hide(Drawable d = null)
		{
			// Starts from the current contents.X, so a hide during the slide-in carries on from
			// where it is; assigning OnFinish drops SlideInFinished.
			slideInTween.Init(y => {contents.X = y; },SimpleTween.EaseLinear,contents.X,backgroundWidth,slideTime, false);
			slideInTween.OnFinish = HideFinish;
		}
		
		private void HideFinish()
		{
			// Runs the caller's callback before showing is cleared and the tooltip is detached.
			if(OnHide != null)
			{
				OnHide();
			}
			showing = false;
			DialogManager.Instance.GetUILayer().removeChild(this);
			if(mouseMoveAdded)
			{
				MouseUpdater.Instance.MouseMove -= GlobalMouseMove;
				mouseMoveAdded = false;
			}
		}
		
	}
}
