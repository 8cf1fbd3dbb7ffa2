/*
 * Upgrade button for a hero box whose background and icon graphics are chosen by the upgrade type,
 * with clicks forwarded through OnClick. The Enabled property keeps the button state and the
 * icon's greyscale in step, and Layout fits the icon inside the button.
 */
using UnityEngine;
using System;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.GameScreen.VisualEffects;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class HeroBoxUpgradeButton : Drawable
	{
		public Action OnClick;
    
		private DrawableButton button = new DrawableButton( "Button_UpgradeTaunt", String.Empty );
		private Drawable icon = new Drawable( "Icon_Taunt" );
    
		private bool enabled;

		public HeroBoxUpgradeButton() : base()
		{
			addChild( button );
			addChild( icon );
			icon.MouseEnabled = false;
			icon.MouseChildren = false;
			button.MatchTextSize = false;
			button.OnClick = OnClicked;
			button.MinimumClickRegionSize = 8;
		}
    
		public DrawableButton Button
		{
			get { return button; }
		}

		/// <summary>
		/// Setting this greys the icon when disabled. The getter returns the stored field, which
		/// SetUpgradeButton does not change.
		/// </summary>
		public bool Enabled
		{
			get
			{
				return enabled;
			}

			set
			{
				enabled = value;
				button.Enabled = value;
				icon.Greyscale = !value;
			}
		}
	
		// Event Callbacks:
		private void OnClicked()
		{
			if ( OnClick != null )
			{
				OnClick();
			}
		}

		public void SetUpgradeButton( UpgradeDef.UpgradeType type )
		{
			// Graphic names come from UpgradeDef's per-type lookups.
			string graphicPrefix = UpgradeDef.TypeToGraphic[type];
			string iconPrefix = UpgradeDef.TypeToIcon[type];
			
			button.background.LoadFromGraphicName( graphicPrefix, -1, -1 );
			button.Enabled = button.Enabled;

			icon.LoadFromGraphicName( iconPrefix, -1, -1 );
		}

		public void Layout( int width = -1, int height = -1 )
		{
			if ( width != -1 && height != -1 )
			{
				button.SetDimensions( width, height );
			}

			icon.ScaleX = icon.ScaleY = 1;
			// Scale is reset to 1 first so icon.Width is measured unscaled. The icon then shrinks
			// to 8 px narrower than the button but never grows: a 40 px button with a 40 px icon
			// gives 32 / 40 = 0.8.
			float fillRatio = ( ( ( int )button.Width ) - 8 ) / icon.Width;
			icon.ScaleX = icon.ScaleY = fillRatio < 1 ? fillRatio : 1;

			icon.X = button.Width / 2.0f - 1;
			icon.Y = button.Height / 2.0f - 2;
		}
	}
}
