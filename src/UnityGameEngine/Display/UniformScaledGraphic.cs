/*
 * Fits a child drawable into a maxWidth by maxHeight box with one uniform scale and centres it.
 * SetGraphicByName clears the old content, adds contents again and starts loading. When loading
 * finishes, GraphicLoaded moves to the stored frame and ContentsUpdated measures the natural
 * bounds at scale 1. SetSize then works out the scale and offset from those bounds. allowUpScale
 * limits how far content smaller than the box may be enlarged, and 1 means it is never enlarged.
 */
using UnityEngine;
using System;

namespace UnityGameEngine.Display
{
    public class UniformScaledGraphic : Drawable
	{
		protected int origWidth;
		protected int origHeight;
		protected Rect rect;
		protected Drawable contents = new Drawable();
		float allowUpScale = 1;
		protected int maxWidth = 128;
		protected int maxHeight = 128;
		protected bool hasContents = false;
		/// <summary>
		/// The frame shown once the graphic loads; it is set again by each SetGraphic call.
		/// </summary>
		int frame = 1;
		Drawable debug;

        public UniformScaledGraphic()
        {
            allowUpScale = 1f;
            SetSize(128, 128, allowUpScale);
            contents.MouseChildren = false;
            contents.MouseEnabled = false;
        }
        public UniformScaledGraphic(int width = 128, int height = 128, float allowUpScale = 1f)
		{
			this.allowUpScale = allowUpScale;
			SetSize(width, height, allowUpScale);
			contents.MouseChildren = false;
			contents.MouseEnabled = false;
		}

		public UniformScaledGraphic(string graphicName, int width = 128, int height = 128, float allowUpScale = 1f)
		{
			// Mouse flags on contents are not set here. GraphicLoaded sets them once a graphic
			// loads, so with a null name they are never set by this class.
			this.allowUpScale = allowUpScale;
			if (graphicName != null)
			{
				SetGraphicByName(graphicName);
			}
			SetSize(width, height, allowUpScale);
		}

		public int MaxWidth
		{
			get
			{
				return maxWidth;
			}
			set
			{
				SetSize(value, maxHeight);
			}
		}

		public int MaxHeight
		{
			get { return maxHeight; }
			set{ SetSize(maxWidth, value);}
		}

		public Drawable Contents
		{
			get { return contents; }
		}

		public void AddDebugRegion()
		{
			debug = new Display.Drawable();
			debug.GetSprite().SetAsBox(maxWidth, maxHeight, Color.white, Color.white);
			debug.Alpha = .3f;
			// Contents is removed and added again so it becomes the last child, after the debug
			// box.
			removeChild(contents);
			addChild(debug);
			addChild(contents);

		}
		public void Clear()
		{
			removeChild(contents);
			hasContents = false;
		}

		public void SetGraphicByID(int graphic_id, int frame =1)
		{
			this.frame = frame;
			// forces a load since its different
			GraphicDef def = GraphicFactory.Instance.GetGraphicDefByID(graphic_id);

			SetGraphicByName(def.Name, frame);
		}


		/// <summary>Constrained: the graphic only shrinks to fit the box, never grows past its own size.</summary>
		public enum ScalingConstraint { Constrained }

		public void SetGraphicByID(int graphic_id, ScalingConstraint constraint)
		{
			// Resetting to 1 before loading means ContentsUpdated will only shrink the graphic,
			// never enlarge it.
			allowUpScale = 1f;
			SetGraphicByID(graphic_id);
		}

		public void SetGraphicByName(string graphicName, int frame =1)
        {
			Clear();
            if (graphicName == null)
            {
                return;
            }
			this.frame = frame;
              addChild(contents);
              // Removing the handler first means repeated calls before a load finishes leave only
              // one handler.
              contents.OnGraphicLoaded -= GraphicLoaded;
              contents.OnGraphicLoaded += this.GraphicLoaded;
              contents.LoadFromGraphicName(graphicName, maxWidth, maxHeight);
            SetGameObjectName(graphicName + " UFS");
          
            
        }

        void GraphicLoaded(Drawable obj)
        {
            contents.MouseChildren = false;
            contents.MouseEnabled = false;
            contents.OnGraphicLoaded -= GraphicLoaded;
            contents.gotoAndStop(frame);
            ContentsUpdated();
        }

        public void ContentsUpdated()
        {
            contents.X = 0;
            contents.Y = 0;

            // we need our orig size first
            contents.ScaleX = contents.ScaleY = 1;

            rect = contents.GetBounds();

            origWidth = rect.width < 1 ? 1 : (int)rect.width;
            origHeight = rect.height < 1 ? 1 : (int)rect.height;
            SetSize(maxWidth, maxHeight, allowUpScale);
        }

		public void SetSize(int maxWidth, int maxHeight, float allowUpScale = 1f, bool setUnrounded = false)
		{
			this.allowUpScale = allowUpScale;
			this.maxWidth = maxWidth;
			this.maxHeight = maxHeight;
			contents.ScaleX = 1;
			contents.ScaleY = 1;

			float scale = 1f;

			// Content that is too big always shrinks. For example, 256x128 in a 128x128 box gets
			// min(0.5, 1) = 0.5, which makes it 128x64.
			if (origWidth > maxWidth || origHeight > maxHeight)
			{
				scale = Math.Min((float)(maxWidth) / (float)origWidth, (float)(maxHeight) / (float)origHeight);
			}
			else if (allowUpScale > 1)
			{
				// Smaller content grows only when allowUpScale is above 1. For example, 32x64 in a
				// 128x128 box with allowUpScale 1.5 gets min(4, 2) = 2, which is then capped at
				// 1.5.
				scale = Math.Min((float)(maxWidth) / (float)origWidth, (float)(maxHeight) / (float)origHeight);
				scale = Math.Min(allowUpScale, scale);
			}

			contents.ScaleX = scale;
			contents.ScaleY = scale;
            
            contents.X = 0;
            contents.Y = 0;
            
			double scaledWidth = (origWidth * scale);
			double scaledHeight = (origHeight * scale);
			Rect scaledRect = rect;
			scaledRect.x *= scale;
			scaledRect.y *= scale;
			scaledRect.width *= scale;
			scaledRect.height *= scale;
			if(setUnrounded)
			{
				// The scaled bounds' x and y are subtracted so that content whose bounds don't
				// start at 0 still ends up centred. In the 0.5 example, the y offset is (128-64)/2
				// minus the scaled rect.y.
				contents.SetXYUnrounded( ( maxWidth - scaledRect.width) / 2 - scaledRect.x,
										( maxHeight - scaledRect.height) / 2 - scaledRect.y);
			}
			else
			{
				contents.X = ( maxWidth - scaledRect.width) / 2 - scaledRect.x;
				contents.Y = ( maxHeight - scaledRect.height) / 2 - scaledRect.y;
			}


			// The mouse area always covers the whole box, whatever size the content has.
			AdditionalMouseRect = new Rect(0, 0, maxWidth, maxHeight);

			if (debug != null)
			{
				debug.GetSprite().SetAsBox(maxWidth, maxHeight, Color.white, Color.white);
			}

		}

		public void SetWidth(int width, float allowUpScale = 1f, bool setXYUnrounded = false)
		{
			contents.ScaleX = contents.ScaleY = 1;
			origWidth = contents.Width < 1 ? 1 : (int)contents.Width;
			origHeight = contents.Height < 1 ? 1 : (int)contents.Height;

			// The aspect ratio comes from the content at scale 1. For 200x100 content and width
			// 50, the height is 25. SetSize still centres using the bounds last measured by
			// ContentsUpdated.
			float ratio = (contents.Height / contents.Width);

			int autoMatedHeight = (int)(width * ratio);

			SetSize(width, autoMatedHeight, allowUpScale, setXYUnrounded);
		}

		public void SetHeight(int height, float allowUpScale = 1f, bool setXYUnrounded = false)
		{
			contents.ScaleX = contents.ScaleY = 1;
			origWidth = contents.Width < 1 ? 1 : (int)contents.Width;
			origHeight = contents.Height < 1 ? 1 : (int)contents.Height;

			// This mirrors SetWidth: for 200x100 content and height 25, the width is 50.
			float ratio = (contents.Width / contents.Height);

			int autoMatedWidth = (int)(height * ratio);

			SetSize(autoMatedWidth, height, allowUpScale, setXYUnrounded);
		}

	}
}
