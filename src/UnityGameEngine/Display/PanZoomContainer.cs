/*
 * Shows a child drawable inside a masked viewport and lets the user pan it by mouse drag and zoom
 * it by scroll wheel, two-finger pinch or gamepad calls. The contents sit on panLayer, which is
 * clipped by a box sprite on mask that SetSize resizes. panPosition holds the layer offset and is
 * copied onto panLayer.X/Y; Update does this every call, so tween progress only shows through
 * Update. Offsets are kept between panBounds and -boundsInnerPadding on each axis, except during a
 * drag, where they stretch by a rubber band and tween back on release. SetContents and SetSize run
 * CapZoomLevels and then ScaleToFit, which recomputes panBounds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using static UnityGameEngine.Display.DrawableProperties.Masked;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display.DrawableProperties;

namespace UnityGameEngine.Display
{
	public class PanZoomContainer:Drawable
	{
		/// <summary>
		/// Invoked with the new zoom by Update when zoom differs from its value at the start of
		/// that call, and by SetContents; ZoomByGamepad does not invoke it.
		/// </summary>
		public System.Action<float> OnZoomChanged;
		public bool ScrollWheelEnabled { get; set; }

		/// <summary>
		/// panLayer carries the contents and is the part that is moved and scaled; mask is the
		/// clipping shape, drawn as a box by SetSize.
		/// </summary>
		protected Drawable panLayer;
		protected Drawable mask;

		/// <summary>
		/// Layer offset; it is normally negative, because the content is shifted left/up to reveal
		/// its later parts.
		/// </summary>
		private Vector2 panPosition = new Vector2(0, 0);
		/// <summary>
		/// Lowest allowed offset per axis, set in ScaleToFit as container size minus layer size
		/// plus padding; e.g. width 500, layer width 800, padding 30 gives -270, so x ranges
		/// -270..-30.
		/// </summary>
		private Vector2 panBounds = new Vector2();
		private int maskLayer = 6;

		public int MaskLayer
		{
			get
			{
				return maskLayer;
			}
			// Both drawables are re-pointed at the new layer so the mask keeps clipping the pan
			// layer.
			set
			{
				maskLayer = value;
				panLayer.SetMasked(maskLayer, DrawableProperties.Masked.MaskLevel.OuterMask, Masked.MaskType.Mask);
				mask.SetMask(maskLayer);
			}
		}



		private Vector2 rubberBanding = new Vector2();
		private bool enabled;
		/// <summary>
		/// Limits requested through SetZoomLevels; CapZoomLevels may raise the minimum so the
		/// contents still cover the viewport.
		/// </summary>
		private float requestedMinZoom = 0.25f;
		private float requestedMaxZoom = 1.5f;


		/// <summary>
		/// Ease offsets back inside bounds after a drag; they are stopped whenever a new drag or
		/// zoom starts so they don't fight it.
		/// </summary>
		private SimpleTween xTween = new SimpleTween();
		private SimpleTween yTween = new SimpleTween();

		public PanZoomContainer()
		{
			this.isGamepadTraversible = true;

			panLayer = new Drawable();
			panLayer.IsGamepadTraversible = true;

			mask = new Drawable();

			addChild(mask);
			addChild(panLayer);

			panLayer.SetMasked(maskLayer, DrawableProperties.Masked.MaskLevel.OuterMask, Masked.MaskType.Mask);
			mask.SetMask(maskLayer);

			Enabled = true;
			ScrollWheelEnabled = true;
		}

		private float zoom = 1;
		private float minZoom = 0.25f;
		private float maxZoom = 1.5f;
		private float actualMinZoom = 0.5f;


		/// <summary>
		/// Zoom change per pixel of pinch distance change: fingers moving 100 px further apart
		/// raise zoom by 0.5.
		/// </summary>
		public float orthoZoomSpeed = 0.005f;
		private List<Drawable> mouseBlockers = new List<Drawable>();
		/// <summary>
		/// Drawables whose screen rect swallows a mouse-down before a drag can start.
		/// </summary>
		public List<Drawable> MouseBlockers
		{
			get
			{
				return mouseBlockers;
			}
		}

		public bool Enabled
		{
			set
			{
				// Repeated values are ignored so MouseDown is never subscribed twice.
				if (enabled == value)
				{
					return;
				}

				enabled = value;

				if (enabled)
				{
					MouseUpdater.Instance.MouseDown += MouseDown;
				}
				else
				{
					MouseUpdater.Instance.MouseDown -= MouseDown;
				}
			}
		}

		protected int startMouseX;
		protected int startMouseY;
		private Vector2 mouseDownPos = new Vector2(0, 0);
		private Vector2 panPosOnMouseDown = new Vector2(0, 0);
		private bool dragging = false;

		/// <summary>
		/// Subscribed only between a press inside the mask and the next mouse-up; the offset is the
		/// offset at press time plus the pointer's displacement.
		/// </summary>
		void MouseMove(Vector2 e)
		{
			if (dragging)
			{
				float diffx = mouseDownPos.x - e.x;
				float diffy = mouseDownPos.y - e.y;
				panPosition.x = panPosOnMouseDown.x - diffx;
				panPosition.y = panPosOnMouseDown.y - diffy;
				// X is stretched only when the pointer moves toward that limit, Y regardless of
				// direction. Example: bounds -270, raw -300, overshoot 30, RubberBanding gives
				// about 19.5 at zoom 1, so x becomes -289.5.
				if (panPosition.x < panBounds.x && diffx > 0)
				{
					rubberBanding.x = RubberBanding(panBounds.x - panPosition.x);
					panPosition.x = panBounds.x - rubberBanding.x;
				}
				if (panPosition.x > -boundsInnerPadding && diffx < 0)
				{
					rubberBanding.x = RubberBanding(panPosition.x + boundsInnerPadding);
					panPosition.x = -boundsInnerPadding + rubberBanding.x;
				}
				if (panPosition.y < panBounds.y)
				{
					rubberBanding.y = RubberBanding(panBounds.y - panPosition.y);
					panPosition.y = panBounds.y - rubberBanding.y;
				}

				if (panPosition.y > -boundsInnerPadding)
				{
					rubberBanding.y = RubberBanding(panPosition.y + boundsInnerPadding);
					panPosition.y = -boundsInnerPadding + rubberBanding.y;
				}

				panLayer.X = panPosition.x;
				panLayer.Y = panPosition.y;
			}
		}



		/// <summary>
		/// max is an int, so only whole-number maximum zooms can be passed here.
		/// </summary>
		public void SetZoomLevels(float min, int max)
		{
			requestedMinZoom = min;
			requestedMaxZoom = max;
			CapZoomLevels();
		}

		/// <summary>
		/// Logarithmic stretch scaled by zoom: distance 15 gives 15*zoom, 150 gives 30*zoom, and
		/// anything up to 1.5 gives 0 through the Max clamp.
		/// </summary>
		float RubberBanding(float distance)
		{
			if (distance <= 0)
			{
				return 0;
			}

			return Math.Max(0f, (1 + (float)Math.Log10(distance / 15f)) * 15 * zoom);

		}

		/// <summary>
		/// Ends the drag, then independently per axis starts a 0.5 s quad ease-out from the current
		/// offset to whichever limit was passed.
		/// </summary>
		void MouseUp(Vector2 e)
		{
			MouseUpdater.Instance.MouseUp -= MouseUp;
			MouseUpdater.Instance.MouseMove -= MouseMove;
			dragging = false;
			panLayer.X = panPosition.x;
			panLayer.Y = panPosition.y;

			if (panPosition.x < panBounds.x)
			{
				xTween.Init(delegate (float x) { this.panPosition.x = x; }, SimpleTween.QuadEaseOut, panPosition.x, panBounds.x, 0.5f);
			}
			else if (panPosition.x > -boundsInnerPadding)
			{
				xTween.Init(delegate (float x) { this.panPosition.x = x; }, SimpleTween.QuadEaseOut, panPosition.x, -boundsInnerPadding, 0.5f);
			}
			if (panPosition.y < panBounds.y)
			{
				yTween.Init(delegate (float x) { this.panPosition.y = x; }, SimpleTween.QuadEaseOut, panPosition.y, panBounds.y, 0.5f);
			}
			else if (panPosition.y > -boundsInnerPadding)
			{
				yTween.Init(delegate (float x) { this.panPosition.y = x; }, SimpleTween.QuadEaseOut, panPosition.y, -boundsInnerPadding, 0.5f);
			}
		}

		public float Zoom
		{
			get
			{
				return zoom;
			}
		}

		


		/// <summary>
		/// Scroll zoom keeps the content point under the cursor fixed: p1 is that point in content
		/// units before the zoom change, p2 after it, and their difference times zoom is the screen
		/// shift needed.
		/// </summary>
		public void Update(float timeElapsed)
		{
			panLayer.X = panPosition.x;
			panLayer.Y = panPosition.y;

			var prevOrthoZoom = zoom;
			float scroll = Input.GetAxis("Mouse ScrollWheel");

            if (ScrollWheelEnabled && scroll != 0)
			{
				Vector2 mousePos = MouseUpdater.MousePos;

				mousePos.x -= ScreenX;
				mousePos.y -= ScreenY;

				// Content coordinate = (mouse - layerX) / zoom. Example: mouse 200, layerX -100,
				// zoom 1 gives 300; at zoom 1.5 p2 is 200, posdiff is -150, layerX becomes -250,
				// and 300*1.5-250 puts that content point back at 200.
				Vector2 p1 = new Vector2(((1/zoom) * mousePos.x) + (-1 * panLayer.X * (1 / zoom)), (1 / zoom) * mousePos.y + (-1 * panLayer.Y * (1 / zoom)));

				zoom += scroll* 1f;

				if (zoom > maxZoom)
				{
					zoom = maxZoom;
				}

				if (zoom < minZoom)
				{
					zoom = minZoom;
				}

				ScaleToFit(false);

				Vector2 p2 = new Vector2((1 / zoom) * mousePos.x + (-1 * panLayer.X * (1 / zoom)), (1 / zoom) * mousePos.y + (-1 * panLayer.Y * (1 / zoom)));

				//go back to where we started
				Vector2 posdiff = new Vector2((p2.x - p1.x) * zoom, (p2.y - p1.y) * zoom);


				panPosition.x += posdiff.x;
				panPosition.y += posdiff.y;

				if (panPosition.x < panBounds.x)
				{
					panPosition.x = panBounds.x;
				}
				if (panPosition.x > -boundsInnerPadding)
				{
					panPosition.x = -boundsInnerPadding;
				}
				if (panPosition.y < panBounds.y)
				{
					panPosition.y = panBounds.y;
				}
				if (panPosition.y > -boundsInnerPadding)
				{
					panPosition.y = -boundsInnerPadding;
				}
				panLayer.X = panPosition.x;
				panLayer.Y = panPosition.y;

				// Updated after clamping and ScaleToFit, so those used the padding from the
				// previous zoom.
				boundsInnerPadding = 30 * zoom;
				
				yTween.Stop();
				xTween.Stop();




			}
			
			// Pinch zoom also clears dragging, so MouseMove stops panning while two fingers are
			// down.
			if (Input.touchCount == 2)
			{
				dragging = false;
				// Store both touches.
				Touch touchZero = Input.GetTouch(0);
				Touch touchOne = Input.GetTouch(1);

				// Find the position in the previous frame of each touch.
				Vector2 touchZeroPrevPos = touchZero.position - touchZero.deltaPosition;
				Vector2 touchOnePrevPos = touchOne.position - touchOne.deltaPosition;

				// Find the magnitude of the vector (the distance) between the touches in each frame.
				float prevTouchDeltaMag = (touchZeroPrevPos - touchOnePrevPos).magnitude;
				float touchDeltaMag = (touchZero.position - touchOne.position).magnitude;

				// Find the difference in the distances between each frame.
				float deltaMagnitudeDiff = prevTouchDeltaMag - touchDeltaMag;

				zoom += -deltaMagnitudeDiff * orthoZoomSpeed;

				if (zoom > maxZoom)
				{
					zoom = maxZoom;
				}
				
				if (zoom < minZoom)
				{
					zoom = minZoom;
				}

				// The offset is kept as a fraction of panBounds across the rescale: -135 of -270
				// is 0.5, and if bounds become -600 the offset becomes -300.
				float pctx = panPosition.x / panBounds.x;
				float pcty = panPosition.y / panBounds.y;

				ScaleToFit(false);

				panPosition.x *= zoom;
				panPosition.y *= zoom;

				panPosition.x = panBounds.x*pctx;
				panPosition.y = panBounds.y*pcty;
				
				panLayer.X = panPosition.x;
				panLayer.Y = panPosition.y;
			}

			if (prevOrthoZoom != zoom)
			{
				if (OnZoomChanged != null)
				{
					OnZoomChanged(zoom);
				}
			}
		}

		/// <summary>
		/// Presses over a blocker are ignored; only presses inside the mask start a drag, recording
		/// the pointer (truncated to int) and the current offset as the drag origin.
		/// </summary>
		private void MouseDown(Vector2 v)
		{
			//let mouse blockers have their click
			for (int i = 0; i < mouseBlockers.Count; i++)
			{
				if (mouseBlockers[i].ScreenRect.Contains(v))
				{
					return;
				}
			}

			//check mouse down in mask
			if (mask.ScreenRect.Contains(v))
			{
				startMouseX = (int)MouseUpdater.MousePos.x;
				startMouseY = (int)MouseUpdater.MousePos.y;

				MouseUpdater.Instance.MouseUp += MouseUp;
				MouseUpdater.Instance.MouseMove += MouseMove;
				mouseDownPos.x = startMouseX;
				mouseDownPos.y = startMouseY;
				panPosOnMouseDown.x = panPosition.x;
				panPosOnMouseDown.y = panPosition.y;
				dragging = true;
				yTween.Stop();
				xTween.Stop();
			}
		}

		private int width = 500;
		private int height = 500;
		/// <summary>
		/// Margin allowed past the content edges; Update resets it to 30*zoom.
		/// </summary>
		private float boundsInnerPadding = 30f;

		/// <summary>
		/// The mask is resized first so ScaleToFit recomputes bounds and re-centres against the new
		/// size.
		/// </summary>
		public void SetSize(int width, int height)
		{
			this.width = width;
			this.height = height;

			mask.GetSprite().SetAsBox(width, height, Color.white, Color.white);
			
			CapZoomLevels();
			ScaleToFit(true);
		}

		/// <summary>
		/// Minimum zoom is the larger of the ratios that make the padded contents fill width and
		/// height; e.g. 500/(1060-60)=0.5 and 500/(560-60)=1 give 1. It is raised to the requested
		/// minimum, max never goes below min, and zoom is clamped; without contents nothing
		/// changes.
		/// </summary>
		public void CapZoomLevels()
		{
			if (this.contents != null)
			{
				minZoom = Math.Max(width / (contents.Width - boundsInnerPadding * 2), height / (contents.Height - boundsInnerPadding * 2));


				if (requestedMinZoom > minZoom)
				{
					minZoom = requestedMinZoom;
				}

				maxZoom = requestedMaxZoom;

				if (requestedMaxZoom < minZoom)
				{
					maxZoom = minZoom;
				}

				zoom = Math.Max(minZoom, Math.Min(maxZoom, zoom));
			}
		}

		private Drawable contents;
		/// <summary>
		/// The contents are added to panLayer before limits and scale are computed, then listeners
		/// get the resulting zoom.
		/// </summary>
		public void SetContents(Drawable contents)
		{

		

			this.contents = contents;
			panLayer.addChild(contents);
			CapZoomLevels();
			ScaleToFit(true);
			

			if (OnZoomChanged != null)
			{
				OnZoomChanged(zoom);
			}
		}

		/// <summary>
		/// The layer is scaled to zoom, then if its Width or Height is below the screen size it is
		/// enlarged by the larger screen-to-layer ratio, e.g. 400x900 against 800x600 scales by 2;
		/// zoom itself keeps its value.
		/// </summary>
		public void ScaleToFit(bool center = true)
		{
			ScaleX = 1;
			ScaleY = 1;

			panLayer.AdditionalMouseRect = new Rect(0, 0, panLayer.Width, panLayer.Height);
		
		    // fix zoom level;
			float zoomLevel = zoom;
			panLayer.ScaleX = zoomLevel;
			panLayer.ScaleY = zoomLevel;

			if (panLayer.Width < EngineSettings.ScreenWidth || panLayer.Height < EngineSettings.ScreenHeight)
			{
				float px = EngineSettings.ScreenWidth / panLayer.Width;
				float py = EngineSettings.ScreenHeight / panLayer.Height;
				float max = Math.Max(px, py);
				panLayer.ScaleX *= max;
				panLayer.ScaleY *= max;
			}


			float ph = panLayer.Height;
			float pw = panLayer.Width;

			panBounds.x = this.width - pw + boundsInnerPadding;
			panBounds.y = this.height - ph + boundsInnerPadding;

			if (xTween != null)
			{
				xTween.Stop();
			}

			if (yTween != null)
			{
				yTween.Stop();
			}

			// center camera
			if (center)
			{
				CenterCamera();
			}
		}

		/// <summary>
		/// x, y are content units; the offset puts that point at the viewport centre, then clamps.
		/// Example: x 400, zoom 1, width 500 gives -150.
		/// </summary>
		public void CenterCameraOnPosition(float x, float y)
		{
			panPosition.x = -(x*zoom - width / 2);
			panPosition.y = -(y*zoom - height / 2);
			

			if (panPosition.x < panBounds.x)
			{
				panPosition.x = panBounds.x;
			}

			if (panPosition.x > -boundsInnerPadding)
			{
				panPosition.x = -boundsInnerPadding;
			}

			if (panPosition.y < panBounds.y)
			{
				panPosition.y = panBounds.y;
			}

			if (panPosition.y > -boundsInnerPadding)
			{
				panPosition.y = -boundsInnerPadding;
			}

			panLayer.X = panPosition.x;
			panLayer.Y = panPosition.y;
		}

		/// <summary>
		/// Puts the offset halfway between panBounds and zero on each axis, without clamping.
		/// </summary>
		public void CenterCamera()
		{
			panPosition.x = panBounds.x / 2;
			panPosition.y = panBounds.y / 2;

			panLayer.X = panPosition.x;
			panLayer.Y = panPosition.y;
		}

		/// <summary>
		/// Finds the content point at the viewport centre and moves it 8 content units per unit of
		/// input.
		/// </summary>
		public void MoveByGamepad(Vector2 v)
		{
			Vector2 p1 = new Vector2(((-panPosition.x + width / 2)) / zoom, (-panPosition.y + height / 2) / zoom);
			CenterCameraOnPosition(p1.x + v.x * 8, p1.y + v.y * 8);
		}

		public void MoveByDistance(Vector2 v)
		{
			// v is in screen pixels, so it is divided by zoom to get content units.
			Vector2 p1 = new Vector2(((-panPosition.x + width / 2)) / zoom, (-panPosition.y + height / 2) / zoom);
			CenterCameraOnPosition(p1.x + v.x/zoom, p1.y + v.y/zoom);
		}

		/// <summary>
		/// Steps zoom by 0.01 per unit of direction and, like the scroll wheel, shifts the offset
		/// so the anchor computed from a quarter of the viewport size keeps its screen position,
		/// then clamps.
		/// </summary>
		public void ZoomByGamepad(int zoomDirection)
		{
			
			Vector2 p1 = new Vector2(((-panPosition.x + width / 4)) / zoom, (-panPosition.y + height /4) / zoom);

			Vector2 p = new Vector2(((1 / zoom) * p1.x) + (-1 * panLayer.X * (1 / zoom)), (1 / zoom) * p1.y + (-1 * panLayer.Y * (1 / zoom)));


			zoom += zoomDirection * 0.01f;

			if (zoom > maxZoom)
			{
				zoom = maxZoom;
			}

			if (zoom < minZoom)
			{
				zoom = minZoom;
			}

			ScaleToFit(false);

			Vector2 p2 = new Vector2((1 / zoom) * p1.x + (-1 * panLayer.X * (1 / zoom)), (1 / zoom) * p1.y + (-1 * panLayer.Y * (1 / zoom)));

			//go back to where we started
			Vector2 posdiff = new Vector2((p2.x - p.x) * zoom, (p2.y - p.y) * zoom);
			panPosition.x += posdiff.x;
			panPosition.y += posdiff.y;

			if (panPosition.x < panBounds.x)
			{
				panPosition.x = panBounds.x;
			}
			if (panPosition.x > -boundsInnerPadding)
			{
				panPosition.x = -boundsInnerPadding;
			}
			if (panPosition.y < panBounds.y)
			{
				panPosition.y = panBounds.y;
			}
			if (panPosition.y > -boundsInnerPadding)
			{
				panPosition.y = -boundsInnerPadding;
			}
			panLayer.X = panPosition.x;
			panLayer.Y = panPosition.y;
		}
	}
}
