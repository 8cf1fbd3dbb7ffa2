/*
 * Builds a heading strip for a formation description panel: a centred caption chosen by direction
 * (outgoing or incoming) over two mirrored green gradient halves. Init must run before the header
 * is shown; it sizes everything from the rendered caption height and leaves the total space taken
 * in boxHeight.
 */
using CrusadersGame.Defs;
using UnityGameEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
	public class FormationDescriptionHeader : FormationDescription
	{
		private DropShadowText headerText = new DropShadowText();
		private Drawable gradientHi = new Drawable();
		private Drawable gradientLo = new Drawable();
		private readonly UnityEngine.Color col_ful = new UnityEngine.Color(0.0f, 0.8f, 0.0f, 0.15f);
		private readonly UnityEngine.Color col_clr = new UnityEngine.Color(0.0f, 0.8f, 0.0f, 0.00f);

		public FormationDescriptionHeader()
		{
			// Clears any children the base constructor already attached, so the header's children
			// are only the two gradients and the caption, with the caption added last and drawn on
			// top.
			RemoveAllChildren();

			addChild(gradientHi);
			addChild(gradientLo);
			addChild(headerText);

			source = null;
			Hide();
		}

		public void Init(int width, bool isOutgoing)
		{
			this.width = width;
			string headerLabel = isOutgoing ? 
				CrusadersGameDataSet.Instance.GetTextDefineByKey("formation_description_outgoing_text") :
				CrusadersGameDataSet.Instance.GetTextDefineByKey("formation_description_incoming_text");

			headerText.TextAreaWidth = width;
			headerText.SetText(headerLabel, "Tiamat20", "center", 1.0f);

			// Band height is the caption's rendered height plus 6 px of padding.
			int height = (int)headerText.TextHeight + 6;
			// The two halves use the same colours in opposite order, so the strip is mirrored
			// about its middle line.
			gradientHi.GetSprite().SetAsBox(width, height / 2, col_ful, col_clr);
			gradientLo.GetSprite().SetAsBox(width, height / 2, col_clr, col_ful);

			headerText.Y = 1;
			gradientHi.Y = 0;
			gradientLo.Y = height / 2;

			// Integer halving can drop a pixel. For example, a caption 21 px tall gives height 27
			// and halves of 13, so the lower half starts at 13 and boxHeight is 13 + 13 + 15 = 41.
			boxHeight = gradientLo.Y + height / 2 + 15;
		}
	}

}
