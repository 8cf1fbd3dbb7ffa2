/*
 * Shows a preview of one GraphicDef: its name, the graphic scaled to fit and centred in a square
 * box, a 1-based sequence counter with buttons that step and wrap, and a button that unloads the
 * graphic through GraphicFactory. SetGraphic stores the def and passes it to the preview Drawable.
 * When the preview raises OnGraphicChanged, PreviewGraphicChanged refreshes the labels, fits the
 * graphic again and restarts playback. SetSize lays out every child and then calls
 * PositionPreviewGraphic. The sequence buttons and the unload button do nothing while no def has
 * been set.
 */
using System;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;

namespace UnityGameEngine.Dialogs.EngineStats
{
	public class GraphicPreviewBox : Drawable
	{
		private GraphicDef def;
		
		private int height = 200;
		private int width = 400;
		DrawableButton unloadSelected = new DrawableButton("UI_GenericRedButton", "Unload Graphic");

		Drawable background = new Drawable();
		Drawable previewBackground = new Drawable();
		Drawable preview = new Drawable();
		Drawable previewCenter = new Drawable();
		Drawable nameText = new Drawable();

		DrawableButton nextSequenceButton = new DrawableButton("UI_GenericBlueButton", "->");
		DrawableButton prevSequenceButton = new DrawableButton("UI_GenericBlueButton", "<-");
		Drawable sequenceText = new Drawable();

		public GraphicPreviewBox()
		{
			sequenceText.SetText("0/0", "Verdana12", "left", 1);

			addChild(background);
			addChild(previewBackground);
			nameText.SetText("Graphic Name", "Verdana12", "left", 1);
			addChild(nameText);
			addChild(nextSequenceButton);
			addChild(prevSequenceButton);
			addChild(sequenceText);
			addChild(preview);
			addChild(previewCenter);
			addChild(unloadSelected);

			// Layout runs after every child has been added, so each one gets a position.
			SetSize(width, height);

			nextSequenceButton.OnClick += NextSequence;
			prevSequenceButton.OnClick += PrevSequence;

			preview.OnGraphicChanged += PreviewGraphicChanged;
			unloadSelected.OnClick += UnloadSelectedClicked;
		}

		public void UnloadSelectedClicked()
		{
			if(def != null)
			{
				GraphicFactory.Instance.UnloadGraphicDef(def);
			}		
		}

		public void NextSequence()
		{
			if (def == null)
				return;
			
			// Steps forward and wraps at NumSequences, e.g. with 3 sequences the index goes 2 -> 3
			// -> 0.
			int newSequence = preview.GetSequence() + 1;
			if (newSequence == preview.NumSequences())
			{
				newSequence = 0;
			}

			preview.SetSequence(newSequence);
			preview.gotoAndPlay();

			// The counter is 1-based, so index 0 of 3 shows "1/3".
			sequenceText.SetText((preview.GetSequence() + 1) + "/" + def.NumSequences, "Verdana12", "left", 1);
		}

		public void PrevSequence()
		{
			if (def == null)
				return;

			int newSequence = preview.GetSequence() - 1;
			// Steps backward and wraps below zero, e.g. with 3 sequences the index goes 0 -> -1 ->
			// 2.
			if (newSequence == -1)
			{
				newSequence = preview.NumSequences() - 1;
			}
			
			preview.SetSequence(newSequence);
			preview.gotoAndPlay();

			sequenceText.SetText((preview.GetSequence() + 1) + "/" + def.NumSequences, "Verdana12", "left", 1);
		}

		//While this is semi-maleable, there are certain built-in dependencies
		//This function call will reposition and/or regenerate box backgrounds and borders
		public void SetSize(int width, int height)
		{
			this.width = width;
			this.height = height;

			// Caps the square preview box at the width less 160.
			int maxPreviewDimension = width - 160;

			Color boxColor = new Color(0.20784313725490197f,0.4980392156862745f,0.788235294117647f);
			// A 4x4 white marker that PositionPreviewGraphic centres on the preview's origin.
			previewCenter.GetSprite().SetAsBox(2 * 2, 2 * 2, new Color(1.0f, 1.0f, 1.0f), new Color(1.0f, 1.0f, 1.0f));
			background.GetSprite().SetAsBox(width, height, boxColor, boxColor);
			
			int textPadding = 20;
			int editorButtonSize = 26;
			int padding = 5;

			// The box takes the height left after the name strip, one button row and two paddings,
			// then is capped by the width. At the default 400x200 this gives min(240, 200 - 56) =
			// 144.
			int previewBoxSize = height - (editorButtonSize + textPadding + padding * 2);
			previewBoxSize = Math.Min(maxPreviewDimension, previewBoxSize);

			previewBackground.GetSprite().SetAsBox(previewBoxSize, previewBoxSize, new Color(0.20784313725490197f,0.19607843137254902f,0.39215686274509803f), new Color(0.20784313725490197f,0.19607843137254902f,0.39215686274509803f));
			previewBackground.X = padding;
			previewBackground.Y = textPadding + padding;
			nameText.X = padding;
			// Centres the name vertically within the 20-pixel strip above the preview box.
			nameText.Y = (textPadding - nameText.TextHeight) / 2;
			prevSequenceButton.X = padding;
			prevSequenceButton.Y = previewBackground.Y + previewBackground.Height + 2;
			sequenceText.X = prevSequenceButton.X + prevSequenceButton.Width + padding;
			sequenceText.Y = prevSequenceButton.Y;
			nextSequenceButton.Y = prevSequenceButton.Y;
			// Right-aligns the next button with the right edge of the preview box.
			nextSequenceButton.X = previewBackground.X + previewBackground.Width - nextSequenceButton.Width;
			// Pins the unload button to the bottom-right corner.
			unloadSelected.X = width - unloadSelected.Width; 
			unloadSelected.Y = height - unloadSelected.Height;
			
			PositionPreviewGraphic();
		}

		public void SetGraphic(GraphicDef def)
		{
			this.def = def;
			preview.SetGraphicDef(def);
		}

		public void PositionPreviewGraphic()
		{
			// Scale is reset first, so an earlier fit does not carry into the size comparison
			// below.
			preview.ScaleX = 1;
			preview.ScaleY = 1;

			float scale = 1;
			// Only shrinks: a 288x144 graphic in a 144 box gets min(0.5, 1) = 0.5, and a smaller
			// graphic stays at scale 1.
			if(preview.Width > previewBackground.Width || preview.Height > previewBackground.Height)
			{
				scale = Math.Min(previewBackground.Width / preview.Width, previewBackground.Height / preview.Height);
			}
			
			preview.ScaleX = scale;
            preview.ScaleY = scale;
			
            Rect newBounds = preview.GetScaledBounds();

			// Centres the scaled bounds in the box; subtracting the bounds offset accounts for an
			// origin that is not at the graphic's top-left.
			preview.X = previewBackground.X + (previewBackground.Width - newBounds.width) / 2 - newBounds.x;
			preview.Y = previewBackground.Y + (previewBackground.Height - newBounds.height) / 2 - newBounds.y;

            previewCenter.X = preview.X - 2;
			previewCenter.Y = preview.Y - 2;
		}

		/// <summary>
		/// Runs when the preview's graphic changes: updates the texts, fits the new size, then
		/// starts playback.
		/// </summary>
		public void PreviewGraphicChanged(Drawable preview)
		{
			nameText.SetText(def.ID + ": " + def.Name + " v" + def.Version, "Verdana12", "left", 1);

			sequenceText.SetText((preview.GetSequence() + 1) + "/" + def.NumSequences, "Verdana12", "left", 1);
			
			PositionPreviewGraphic();

			preview.gotoAndPlay();
		}
	}
}
