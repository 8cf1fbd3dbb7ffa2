/*
 * Drives a swirl shader around a point offset from the target's global origin.
 * CalculateTargetScreenRect clamps that point, stores it in frameGlobalOrigin and returns a square
 * screen frame that covers both the swirl circle and the target's on-screen bounds. UpdateEffect
 * then converts the stored point and Radius into texture UV space and pushes them, with the
 * falloff and rotation properties, to the first material. It also advances a scaled clock that
 * StartEffect resets to zero.
 */
using UnityEngine;
using UnityGameEngine.Core;
using System;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Display.LiveEffects
{
	public class SwirlEffect : LiveEffect
	{
		public float TimeScale = 1.0f;
		private Vector2 frameGlobalOrigin;
		public Vector2 Offset = new Vector2( 0, 0 );
		private float time;
		public float Radius = 200;
		private ScreenPositionProperty Center = new ScreenPositionProperty( new Vector2( 0.5f, 0.5f ), "_Center" );
		private FloatProperty RadiusProp = new FloatProperty( 1.0f, "_Radius" );
		public FloatProperty Falloff = new FloatProperty( 2.7f, "_Falloff" );
		public FloatProperty MaxRotation = new FloatProperty( 1.0f, "_MaxRot" );

		public SwirlEffect()
		{
			AddShader( Resources.Load<Shader>("Shaders/SwirlEffect") );
		}

		protected override Rect CalculateTargetScreenRect( bool clipToScreen )
		{
			Vector2 globalOrigin = target.LocalToGlobal( new VectorD( 0, 0 ) );
			// Clamps the swirl center to at most Radius beyond each screen edge, e.g. Radius 200,
			// screen width 1024 and origin x 1300 give x 1224.
			frameGlobalOrigin = new Vector2( Math.Max( -Radius, Math.Min( EngineSettings.ScreenWidth + Radius, globalOrigin.x + Offset.x ) ), Math.Max( -Radius, Math.Min( EngineSettings.ScreenHeight + Radius, globalOrigin.y + Offset.y) ) );
			Vector2 size = new Vector2( Radius, Radius );
			Rect localScreenFrame = new Rect( frameGlobalOrigin - size, size * 2 );
			
			//calculate screenFrame as union of targetScreenFrame and localScreenFrame
			Rect targetScreenFrame = target.ScreenBounds.ClipRect( new Rect(0, 0, EngineSettings.ScreenWidth, EngineSettings.ScreenHeight ) );
			float left = Math.Min(localScreenFrame.xMin, targetScreenFrame.xMin);
			float bottom = Math.Min(localScreenFrame.yMin, targetScreenFrame.yMin);
			float right = Math.Max(localScreenFrame.xMax, targetScreenFrame.xMax);
			float top = Math.Max(localScreenFrame.yMax, targetScreenFrame.yMax);
			// The larger span is used for both sides so the frame is square, and it is never
			// smaller than 1.
			var maxSize = Math.Max(1, Math.Max(right - left, top - bottom));
			return new Rect( left, bottom, maxSize, maxSize );
		}

		protected override void UpdateEffect( float timeElapsed )
		{
			float maxWidth = frameScreenSpace.width;
			if( renderTargets != null && renderTargets.Count > 0 )
			{
				maxWidth = Math.Max(maxWidth, renderTargets[0].Texture.width);
			}

			// Radius is in screen pixels, so it is scaled into texture UV units before it reaches
			// the shader; the center uses the origin stored by the latest
			// CalculateTargetScreenRect call.
			RadiusProp.Value = Radius * ScreenToTexUVScaleX();
			Center.Value = ScreenSpaceToTexUV( frameGlobalOrigin );

			RadiusProp.UpdateMaterial( materials[0] );
			Center.UpdateMaterial( materials[0] );
			Falloff.UpdateMaterial( materials[0] );
			MaxRotation.UpdateMaterial( materials[0] );

			time += timeElapsed * TimeScale;
			materials[0].SetFloat( "_InputTime", time );
		}

		protected override void StartEffect()
		{
			time = 0.0f;
		}
	}
}
