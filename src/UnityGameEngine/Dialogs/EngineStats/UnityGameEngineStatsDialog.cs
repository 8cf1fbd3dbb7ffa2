/*
 * Fills the screen with a debug dialog that lists every graphic definition from GraphicFactory on
 * the left and previews the chosen one on the right. It also has close and clear-cache buttons.
 * Show activates the dialog, lays it out, fills the list, shows it and registers it for updates.
 * Layout runs again on resolution changes so the sizes follow the screen. Picking a list item goes
 * through OnItemSelected to GraphicSelected, which passes the def to the preview box.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Core;
using UnityGameEngine.Network;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Dialogs.EngineStats
{
	public class UnityGameEngineStatsDialog : Dialog
	{
		private Drawable background = new Drawable();
		private DrawableButton close = new DrawableButton("UI_CloseButton");

		private DrawableButton clearLocalCacheButton = new DrawableButton("UI_GenericRedButton", "Clear Local Cache");

		private GraphicFileList graphicFileList = new GraphicFileList();

		private GraphicPreviewBox previewBox = new GraphicPreviewBox();

		private GraphicDef selectedDef = null;

		public UnityGameEngineStatsDialog(Drawable parentClip) : base(parentClip)
		{
			DialogWidth = EngineSettings.ScreenWidth;
			DialogHeight = EngineSettings.ScreenHeight;
			
			name = "UnityGameEngine Stats Dialog";

			addChild(close);
			close.OnClick += CloseClicked;


			clearLocalCacheButton.SetWidth(160);
			addChild(clearLocalCacheButton);
			clearLocalCacheButton.OnClick += ClearLocalCacheClicked;

			graphicFileList.OnItemSelected = GraphicSelected;
			addChild(graphicFileList);


			addChild(previewBox);
		}

		public void ClearLocalCacheClicked()
		{
			// The confirmation box is requested before the cache clear is called.
			DialogManager.Instance.ShowMessageBox("Cache Cleared!", "OK", "Cool");
			LocalFiles.Instance.ClearCache(null);
		}

		

		public void GraphicSelected(GraphicDef def)
		{
			selectedDef = def;
			previewBox.SetGraphic(def);
		}

		public void CloseClicked()
		{
			Hide();
		}

		public void Show()
		{
			Active = true;
			Layout();

			graphicFileList.SetGraphics(GraphicFactory.Instance.GetGraphicDefList());

			ShowDialog(null);
			DialogManager.Instance.AddDialogToUpdate(this);
		}

		public override void ResolutionChanged (int width, int height)
		{
			base.ResolutionChanged (width, height);
			Layout();
		}

		public void Layout()
		{
			int sw = EngineSettings.ScreenWidth;
			int sh = EngineSettings.ScreenHeight;

			DialogWidth = sw;
			DialogHeight = sh;

			// The list takes 260 pixels of width, and the preview starts 10 pixels after it, at X
			// 270.
			int p = 260;
			graphicFileList.SetSize(p, sh);

			previewBox.SetSize(600, sh);

			background.GetSprite().SetAsBox(sw, sh, Color.black, Color.black);
			// Puts the close button at the right edge, one button-height down from the top.
			close.X = sw - close.Width;
			close.Y = close.Height;

			previewBox.X = p + 10;
		}

		public override void Update(float timeElapsed)
		{
			base.Update(timeElapsed);

		}


	}
}
