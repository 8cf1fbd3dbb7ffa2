/*
 * Draws one row of the graphic list: a coloured box and an "ID: Name vVersion" label, with the
 * colour set by the def's load state. The row is redrawn whenever its def raises OnChange. A press
 * and release on the background count as a click only if the pointer moved less than 15 pixels, so
 * drag-scrolling doesn't select.
 */
using UnityEngine;
using UnityGameEngine.Display;

namespace UnityGameEngine.Dialogs.EngineStats
{
	public class GraphicFileListItem : Drawable
	{
		public GraphicDef Def;
		public System.Action<GraphicFileListItem> OnClick;
		public Drawable background = new Drawable();
		private Drawable nameText = new Drawable();

		private int width = 200;
		private int height = 20;

		Color activeColor = new Color(53f/255f, 127f/255f, 201f/255f);
		Color loadedColor = new Color(53f/255f, 127f/255f, 201f/255f);
		Color unloadedColor = new Color(30f/255f, 60f/255f, 100f/255f);
		Color errorColor = new Color(230f/255f, 60f/255f, 60f/255f);
		Color color;
		
		Vector3 mDownLoc = new Vector2();

		public GraphicFileListItem()
		{
			addChild(background);
			addChild(nameText);

			background.Events.MouseDown += MouseDown;
			background.Events.MouseUp += MouseUp;
		}

		public void DefChanged(GraphicDef def)
		{
			Init(def);
		}

		public void Init(GraphicDef def)
		{
			// Unsubscribes from the previous def so a recycled row stops reacting to a def it no
			// longer shows.
			if(Def != null)
			{
				Def.OnChange -= DefChanged;
			}
			Def = def;
			Def.OnChange += DefChanged;
			// Loaded gives loadedColor, Failed gives errorColor, and any other state keeps
			// unloadedColor.
			color = unloadedColor;
			if(def.LoadStatus == GraphicDef.LoadState.Loaded)
			{
				color = loadedColor;
			}
			if(def.LoadStatus == GraphicDef.LoadState.Failed)
			{
				color = errorColor;
			}
			nameText.SetText(def.ID + ": " + def.Name + " v" + def.Version, "Verdana12", "left", 1);
			SetWidth(width);
		}

		public void SetWidth(int width)
		{
			this.width = width;
			background.GetSprite().SetAsBox(width, height, color, color);
			nameText.X = 5;
			nameText.Y = (height - nameText.TextHeight)/2;
		}

		public void MouseDown(Drawable c)
		{
			mDownLoc = Input.mousePosition;
		}

		public void MouseUp(Drawable c)
		{
			// Moving 10 pixels between press and release counts as a click, while moving 20 does
			// not.
			if((mDownLoc - Input.mousePosition).magnitude < 15)
			{
				if(OnClick != null)
				{
					OnClick(this);
				}
			}
		}
	}
}
