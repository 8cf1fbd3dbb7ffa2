/*
 * Admin tool that pauses the game and loads every graphic def, one at a time, into a single
 * preview Drawable while counting export types and showing progress. LoadAllGraphics starts with
 * the first def. Each load success or failure triggers LoadOnWait, which waits 0.01 s and calls
 * LoadNextGraphic; that method fits the finished graphic into a 192 px box, clears the preview's
 * children and loads the next unseen ID. After the last def the Close button appears, and clicking
 * it resumes the game and raises OnFinished.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.Event;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Admin
{
	public class AdminCacheGraphicsDisplay : Drawable
	{
		public Action OnFinished;

		private int loadIndex;

		private int numGraphicDefs;

		private const int FixedWidth = 550;

		private const int FixedHeight = 400;

		private const int graphic_size = 192;

		private Drawable background = new Drawable("BGThin");

		private Drawable graphic = new Drawable();

		private EventProgressBar progressBar = new EventProgressBar();

		private Drawable loadingText = new Drawable();

		private Drawable typeNames = new Drawable();

		private Drawable typeCounts = new Drawable();

		private DrawableButton closeButton = new DrawableButton("Button_SimpleRed", "Close");

		/// <summary>
		/// IDs already loaded; repeated IDs in the def list are skipped.
		/// </summary>
		private Dictionary<int, bool> graphicLoaded = new Dictionary<int, bool>();

		private CrusadersGameController controller;

		/// <summary>
		/// Progress denominator, set to the last def's ID in LoadAllGraphics; it starts at 1.
		/// </summary>
		private int totalGraphics = 1;

		/// <summary>
		/// Running counts per export type, shown line by line beside the labels in typeNames.
		/// </summary>
		private int sheet;

		private int cached;

		private int skel;

		private int animSet;

		private int animPiece;

		private int scene;

		private int none;

		private Vector2 startPos = new Vector2();

		private SimpleTimer waitTimer = new SimpleTimer();

		/// <summary>
		/// Bounds of the current graphic at scale 1, taken in GraphicUpdated and used by SetSize to
		/// centre it.
		/// </summary>
		private Rect rect = default(Rect);

		private int origWidth;

		private int origHeight;

		public AdminCacheGraphicsDisplay()
		{
			background.NineRect = Drawable.DefaultNineRect;
			addChild(background);
			addChild(graphic);
			addChild(progressBar);
			addChild(loadingText);
			addChild(typeNames);
			addChild(typeCounts);
			typeNames.SetText("---Export Types---\nSpriteSheet:\nCached:\nSkeletal:\nAnimSet:\nAnimPiece:\nScene:\nNone:", "Verdana12", "left");
			closeButton.SetDimensions(90, 35);
			closeButton.OnClick = OnCloseClicked;
			progressBar.Resize(400, 36);
			loadingText.TextAreaWidth = 400f;
			// The bar is sized first so that Layout centres it: at 550 x 400 the bar sits at (75,
			// 324) and the close button, which is added only when loading ends, at (230, 279).
			Layout(550, 400);
			progressBar.Init(0f, string.Empty);
		}

		private void OnCloseClicked()
		{
			if (controller != null)
			{
				controller.Resume(true);
			}
			if (OnFinished != null)
			{
				OnFinished();
			}
		}

		private void Layout(int width, int height)
		{
			background.Width = width;
			background.Height = height;
			// The 192 px preview box is offset 40 px right of centre: with width 550 it starts at
			// (550 - 192) / 2 + 40 = 219.
			startPos.x = (width - 192) / 2 + 40f;
			startPos.y = 25f;
			graphic.X = startPos.x;
			graphic.Y = startPos.y;
			progressBar.X = (width - progressBar.Width) / 2f;
			progressBar.Y = height - progressBar.Height - 40f;
			loadingText.X = progressBar.X;
			loadingText.Y = progressBar.Y + progressBar.Height + 2f;
			typeNames.X = 12f;
			typeNames.Y = 6f;
			typeCounts.X = typeNames.X + 100f;
			typeCounts.Y = typeNames.Y;
			closeButton.X = (width - closeButton.Width) / 2f;
			closeButton.Y = progressBar.Y - closeButton.Height - 10f;
		}

		public void LoadAllGraphics()
		{
			controller = CrusadersGame.User.UserData.Instance.ActiveCampaignData.GameController;
			if (controller != null)
			{
				controller.Pause(true);
			}
			graphic.OnGraphicLoaded += LoadOnWait;
			graphic.OnGraphicFailed += LoadOnWait;
			numGraphicDefs = CrusadersGameDataSet.Instance.GraphicDefs.Count;
			// Progress is shown as graphic ID over this last ID, not as a position in the list.
			// The first def is loaded here directly, outside the tallies and progress text that
			// LoadNextGraphic updates.
			totalGraphics = CrusadersGameDataSet.Instance.GraphicDefs[numGraphicDefs - 1].ID;
			int graphicID = CrusadersGameDataSet.Instance.GraphicDefs[loadIndex].ID;
			graphicLoaded.Add(graphicID, value: true);
			graphic.LoadFromGraphicID(graphicID);
		}

		/// <summary>
		/// Handles both load success and failure, so a failed graphic does not stop the run; the
		/// next load then runs from the timer rather than inside the load callback.
		/// </summary>
		public void LoadOnWait(Drawable d)
		{
			waitTimer.Start(0.01f, LoadNextGraphic);
		}

		private void LoadNextGraphic()
		{
			// Fits the graphic that just finished loading before its children are cleared below.
			GraphicUpdated();
			loadIndex++;
			if (loadIndex >= numGraphicDefs)
			{
				Debug.Log("Finished loading all graphics");
				addChild(closeButton);
				return;
			}
			while (graphic.NumChildren > 0)
			{
				Drawable child = graphic.getChildAt(0);
				graphic.removeChild(child);
				child.Destroy();
			}
			int graphicID = CrusadersGameDataSet.Instance.GraphicDefs[loadIndex].ID;
			if (!graphicLoaded.ContainsKey(graphicID))
			{
				graphicLoaded.Add(graphicID, value: true);
				Debug.Log("Loading Graphic:" + graphicID);
				string progressString = graphicID + " / " + totalGraphics;
				progressBar.Init((float)graphicID / (float)totalGraphics, progressString);
				string name = GraphicFactory.Instance.GetGraphicDefByID(graphicID).Name;
				GraphicDef graphicDefByID = GraphicFactory.Instance.GetGraphicDefByID(graphicID);
				switch (graphicDefByID.AssetType)
				{
				case GraphicDef.ExportType.SpriteSheet:
					sheet++;
					break;
				case GraphicDef.ExportType.CachedClip:
					cached++;
					break;
				case GraphicDef.ExportType.SkelAnim:
					skel++;
					break;
				case GraphicDef.ExportType.AnimationSet:
					animSet++;
					break;
				case GraphicDef.ExportType.AnimationPieces:
					animPiece++;
					break;
				case GraphicDef.ExportType.Scene:
					scene++;
					break;
				default:
					none++;
					break;
				}
				graphic.LoadFromGraphicName(name);
				loadingText.SetText("Loading " + name, "Verdana12", "center");
				// The leading newline lines each count up with its label below the header line of
				// typeNames.
				typeCounts.SetText("\n" + sheet + "\n" + cached + "\n" + skel + "\n" + animSet + "\n" + animPiece + "\n" + scene + "\n" + none, "Verdana12", "left");
			}
			else
			{
				// Duplicate IDs recurse straight to the next def; each recursion also calls
				// GraphicUpdated and advances loadIndex.
				LoadNextGraphic();
			}
		}

		public void GraphicUpdated()
		{
			rect = graphic.GetBounds();
			// Clamped to at least 1 so SetSize never divides by zero.
			origWidth = (int)Math.Max(1f, rect.width);
			origHeight = (int)Math.Max(1f, rect.height);
			SetSize(192, 192);
		}

		/// <summary>
		/// Shrinks the graphic to fit the box but never enlarges it, keeping its aspect ratio, then
		/// centres it using the scaled bounds offset. Bounds of 384 x 96 at (0, 0) give scale 0.5,
		/// a 192 x 48 image, and a y offset of (192 - 48) / 2 = 72 from startPos.
		/// </summary>
		public void SetSize(int maxWidth, int maxHeight)
		{
			graphic.ScaleX = 1f;
			graphic.ScaleY = 1f;
			float scale = 1f;
			if (origWidth > maxWidth || origHeight > maxHeight)
			{
				scale = Math.Min((float)maxWidth / (float)origWidth, (float)maxHeight / (float)origHeight);
			}
			graphic.ScaleX = scale;
			graphic.ScaleY = scale;
			graphic.X = startPos.x;
			graphic.Y = startPos.y;
			Rect rect = this.rect;
			rect.x *= scale;
			rect.y *= scale;
			rect.width *= scale;
			rect.height *= scale;
			graphic.X = startPos.x + (maxWidth - rect.width) / 2f - rect.x;
			graphic.Y = startPos.y + (maxHeight - rect.height) / 2f - rect.y;
			AdditionalMouseRect = new Rect(0f, 0f, maxWidth, maxHeight);
		}
	}
}
