/*
 * Hero-details button that passes the clicked Drawable to OnClick. On hover it tweens the icon 4
 * px taller over 0.1 s, and on exit it tweens it back. Each tween starts from the current height,
 * so leaving partway through a grow reverses smoothly.
 */
using System;
using UnityEngine;
using CrusadersGame.Dialogs.HeroDialog;
using CrusadersGame.User;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class MagnificationBanner : Drawable
	{
		public Action<Drawable> OnClick;

		private Drawable icon = new Drawable( "BottomBar_HeroDetailsButton" );
    
		private float originalHeight = -1;
		private SimpleTween iconGrow = new SimpleTween();
    
		public MagnificationBanner() : base()
		{
			addChild( icon );

			icon.MouseEnabled = true;
			icon.Events.MouseClick += OnClicked;
			icon.Events.MouseEnter += IconMouseEnter;
			icon.Events.MouseExit += IconMouseExit;

			icon.NineRect = new Rect( 0.2f, 0.15f, 0.8f, 0.25f );
			icon.gotoAndStop( 1 );
			// Captured after the frame and slice rect are set; both hover tweens measure against
			// it.
			originalHeight = icon.Height;
		}

		private void OnClicked( Drawable e )
		{
			if ( OnClick != null )
			{
				OnClick( e );
			}
		}

		private void IconMouseEnter( Drawable e )
		{
			iconGrow.Stop();
			iconGrow.Init(
				delegate( float h )
				{
					icon.Height = h;
				},
				SimpleTween.EaseLinear,
				icon.Height, originalHeight + 4,
				0.1f,
				false );
		}

		private void IconMouseExit( Drawable e )
		{
			iconGrow.Stop();
			iconGrow.Init(
				delegate( float h )
				{
					icon.Height = h;
				},
				SimpleTween.EaseLinear,
				icon.Height, originalHeight,
				0.1f,
				false );
		}
	}
}
