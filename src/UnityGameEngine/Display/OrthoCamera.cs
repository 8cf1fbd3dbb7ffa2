/*
 * Configures an orthographic Unity camera whose projection maps world units to screen pixels
 * divided by scale. It rebuilds the matrix on Awake and every Update and stores the resulting
 * world-space size in resolution. RenderToTexture renders chosen layers once into a temporary
 * render texture with a transparent background, copies pixels into a new Texture2D and restores
 * the camera's previous settings.
 */
using System;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Display
{
	public class OrthoCamera : MonoBehaviour
	{
		public static readonly int RenderToTextureLayer = 10;

		public Camera mainCamera;
		private Texture2D readPixelsTarget;
		private bool readPixelsOnPostRender;

		public float orthoSize = 1.0f;
		public float scale = 1.0f;
		public Vector2 resolution;

		void Awake()
		{
			mainCamera = GetComponent<Camera>();
			mainCamera.orthographic = true;
			mainCamera.farClipPlane = 300.0f;
			mainCamera.nearClipPlane = 0.0f;
			// Culling mask 1 draws only layer 0 by default.
			mainCamera.cullingMask = 1;
			if( mainCamera != null)
			{
				UpdateCameraMatrix();
			}
		}

		void Update()
		{
			UpdateCameraMatrix();
		}

		public Texture2D RenderToTexture( int cullingMask, int width=-1, int height=-1 )
		{
			// Leaving either size at -1 makes both fall back to the current resolution.
			if( width == -1 || height == -1 )
			{
				width = (int)resolution.x;
				height = (int)resolution.y;
			}
			Texture2D texture = new Texture2D(width, height, TextureFormat.ARGB32, false);

			var prevCullingMask = mainCamera.cullingMask;
			mainCamera.cullingMask = cullingMask;
			var prevClearFlags = mainCamera.clearFlags;
			mainCamera.clearFlags = CameraClearFlags.SolidColor;

			var prevColor = mainCamera.backgroundColor;
			mainCamera.backgroundColor = new Color( 0, 0, 0, 0 );

			// The render target matches resolution, not the requested size, and has a 24-bit depth
			// buffer.
			RenderTexture rt = new RenderTexture( (int)resolution.x, (int)resolution.y, 24 );
			mainCamera.targetTexture = rt;
			mainCamera.Render();
			
			RenderTexture.active = rt;

			readPixelsOnPostRender = false;
			if( Utils.ShouldFlipTextureYCoords )
			{
				texture.ReadPixels( new Rect( 0, 0, width, height ), 0, 0 );
			}
			else
			{
				// Offsets the read rectangle by resolution.y - height, e.g. a resolution 768 rows
				// high and height 256 start reading at row 512.
				texture.ReadPixels( new Rect( 0, (int)resolution.y - height, width, height ), 0, 0 );
			}

			texture.Apply();
			mainCamera.targetTexture = null;
			RenderTexture.active = null;
			UnityEngine.Object.DestroyImmediate( rt);//Delete this thing instead of hoping GC kicks in.

			mainCamera.cullingMask = prevCullingMask;
			mainCamera.backgroundColor = prevColor;
			mainCamera.clearFlags = prevClearFlags;

			return texture;
		}

		public void OnPostRender()
		{
			if( readPixelsOnPostRender ) 
			{
				readPixelsTarget.ReadPixels(new Rect(0, 0, readPixelsTarget.width, readPixelsTarget.height), 0, 0);
				readPixelsTarget.Apply();
			}
		}

		public void UpdateCameraMatrix()
		{
			resolution = UpdateCameraMatrix(mainCamera, 0, 0, mainCamera.pixelWidth, mainCamera.pixelHeight, scale);
		}

		public static Vector2 UpdateCameraMatrix( Camera camera, Rect pixelRect , float scale)
		{
			return UpdateCameraMatrix( camera, pixelRect.xMin, pixelRect.yMin, pixelRect.width, pixelRect.height, scale);
		}

		/// <summary>
		/// Builds an orthographic projection from pixel bounds: with left 0, width 1024 and scale
		/// 2, x11 is 1/256 and xt is -1, so world x 0 maps to clip -1 and x 512 maps to +1, and the
		/// returned resolution is 512 wide. The y terms work the same way, and the z terms map the
		/// near-to-far range into clip space.
		/// </summary>
		public static Vector2 UpdateCameraMatrix( Camera camera, float pixelLeft, float pixelTop, float pixelWidth, float pixelHeight, float scale )
		{
			float pixelRight = pixelLeft + pixelWidth;
			float pixelBottom = pixelTop + pixelHeight;
			float far = camera.farClipPlane;
			float near = camera.nearClipPlane;
			float horzScale = pixelHeight * 0.5f;
		
			Vector2 newResolution = new Vector2 ( pixelWidth / scale, pixelHeight / scale ) ;
		
			bool matchPixelCenter = false;
			// matchPixelCenter is fixed false, so offset is 0 and adds nothing to xt and yt.
			float offset = matchPixelCenter ? 1.0f : 0.0f;
		
			float x11 = 2.0f / pixelWidth * scale;
			float y22 = 2.0f / pixelHeight * scale;
			float z33 = -2.0f / (far - near);
			float xt = -(pixelRight + pixelLeft + offset ) / pixelWidth;
			float yt = -(pixelTop + pixelBottom - offset ) / pixelHeight;
			float z34 = -(far + near) / (far - near);
			Matrix4x4 projectionMatrix = new Matrix4x4();
			
			projectionMatrix[ 0, 0 ] = x11;
			projectionMatrix[ 0, 1 ] = 0.0f;
			projectionMatrix[ 0, 2 ] = 0.0f;
			projectionMatrix[ 0, 3 ] = xt;
			
			projectionMatrix[ 1, 0 ] = 0.0f;
			projectionMatrix[ 1, 1 ] = y22;
			projectionMatrix[ 1, 2 ] = 0.0f;
			projectionMatrix[ 1, 3 ] = yt;
			
			projectionMatrix[ 2, 0 ] = 0.0f;
			projectionMatrix[ 2, 1 ] = 0.0f;
			projectionMatrix[ 2, 2 ] = z33;
			projectionMatrix[ 2, 3 ] = z34;
			
			projectionMatrix[ 3, 0 ] = 0.0f;
			projectionMatrix[ 3, 1 ] = 0.0f;
			projectionMatrix[ 3, 2 ] = 0.0f;
			projectionMatrix[ 3, 3 ] = 1.0f;
			camera.projectionMatrix = projectionMatrix;

			return newResolution;
		}

	}

}
