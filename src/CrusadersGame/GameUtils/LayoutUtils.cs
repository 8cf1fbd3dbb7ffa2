using System;
using System.Collections.Generic;
using System.Linq;

using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameUtils
{
	public static class LayoutUtils
	{
		/// <summary>
		/// The centerOn width and this drawable's width both come from GetWidth, while the vertical
		/// forms read Height directly.
		/// </summary>
		public static void CenterHorizontallyOn(this Drawable thisDrawable, Drawable centerOn)
		{
			thisDrawable.CenterHorizontally(centerOn.X, centerOn.GetWidth(), thisDrawable.GetWidth());
		}
		public static void CenterHorizontallyOn(this Drawable thisDrawable, Drawable centerOn, float centerOnWidth)
		{
			thisDrawable.CenterHorizontally(centerOn.X, centerOnWidth, thisDrawable.GetWidth());
		}
		public static void CenterHorizontallyOn(this Drawable thisDrawable, Drawable centerOn, float centerOnWidth, float thisWidth)
		{
			thisDrawable.CenterHorizontally(centerOn.X, centerOnWidth, thisWidth);
		}
		/// <summary>
		/// For example, XPos 100, otherWidth 200 and thisWidth 50 give X 175. A wider drawable gets
		/// an X left of XPos.
		/// </summary>
		public static void CenterHorizontally(this Drawable thisDrawable, float XPos, float otherWidth, float thisWidth)
		{
			thisDrawable.X = XPos + ((otherWidth - thisWidth) / 2);
		}
		
		
		public static void CenterVerticallyOn(this Drawable thisDrawable, Drawable centerOn)
		{
			thisDrawable.CenterVertically(centerOn.Y, centerOn.Height, thisDrawable.Height);
		}
		public static void CenterVerticallyOn(this Drawable thisDrawable, Drawable centerOn, float centerOnHeight)
		{
			thisDrawable.CenterVertically(centerOn.Y, centerOnHeight, thisDrawable.Height);
		}
		public static void CenterVerticallyOn(this Drawable thisDrawable, Drawable centerOn, float centerOnHeight, float thisHeight)
		{
			thisDrawable.CenterVertically(centerOn.Y, centerOnHeight, thisHeight);
		}
		public static void CenterVertically(this Drawable thisDrawable, float YPos, float otherHeight, float thisHeight)
		{
			thisDrawable.Y = YPos + ((otherHeight - thisHeight) / 2);
		}
		
		//Lays the objects out in a row, spaced apart, then
		//optionally shifts them all over by some factor to center them.
		public static void RepeatObjectsHorizontally<T>(this List<T> objects, int startingX, int spacing, int? boxWidth = null, int? y = null, bool center = false, int centerWidth = 0) where T : Drawable
		{
			int totalWidth = startingX;
			//sets each object's x position and increments the total width of the lot, so we can center it later
			foreach (var drawable in objects)
			{
				drawable.X = totalWidth;
				if (y.HasValue)
				{
					drawable.Y = y.Value;
				}
				// boxWidth, when given, replaces each object's own Width, which is otherwise
				// truncated to int.
				totalWidth += (boxWidth.HasValue ? boxWidth.Value : (int)drawable.Width) + spacing;
			}
			if (center)
			{
				var extraWidth = totalWidth - spacing;
				var offset = (centerWidth - extraWidth) / 2;
				foreach (var drawable in objects)
				{
					drawable.X += offset;
				}
			}
		}
		
		//returns the position right below the drawable.  Just for readability for layout
		public static int GetBottomOfText(this Drawable thisDrawable)
		{
			return (int)(thisDrawable.Y + thisDrawable.TextHeight);
		}
		
		//in DMX we don't have an easy getWidth like we do in Flash, so this solves that problem
		//essentially: if the drawable is a uniform scale graphic, it's predefined maxheight is returned
		//otherwise it either returns the size of the text or the size of the image
		//This is more strict than Flash
		public static int GetYMax(this Drawable thisDrawable)
		{
			if (thisDrawable is UniformScaledGraphic)
			{
				var thisGraphic = thisDrawable as UniformScaledGraphic;
				return ((int)thisGraphic.Y) + thisGraphic.MaxHeight;
			}
			if (!thisDrawable.GetText().Equals(String.Empty))
			{
				return (int) (thisDrawable.Y + thisDrawable.TextHeight);
			}
			return (int) (thisDrawable.Y + thisDrawable.Height);
		}
		
		//in DMX we don't have an easy getWidth like we do in Flash, so this solves that problem
		//basically:  if the drawable is a uniform scaled graphic, return its "MaxWidth" (which is set by us
		//and the text code)
		//otherwise, just return the text width or the object width if there is no text
		//This is more strict than Flash
		public static int GetXMax(this Drawable thisDrawable)
		{
			if (thisDrawable is UniformScaledGraphic)
			{
				var thisGraphic = thisDrawable as UniformScaledGraphic;
				return ((int)thisGraphic.X) + thisGraphic.MaxWidth;
			}
			if (!thisDrawable.GetText().Equals(String.Empty))
			{
				return (int)(thisDrawable.X + thisDrawable.TextWidth);
			}
			return (int)(thisDrawable.X + thisDrawable.Width);
		}
		
		//same as above, but specifically for text - for when you know you're dealing with just a text object for until rectangle extensions work
		public static int GetEndOfTextXPos(this Drawable thisDrawable)
		{
			return (int)(thisDrawable.X + thisDrawable.TextWidth);
		}
		
		//same as above, but specifically uniform graphics.  Woulda been good to use rectangles, but they're not really implemented at the moment.
		//so we use inheritance instead, which is different from Flash
		public static int GetHeight(this Drawable thisDrawable)
		{
			if (thisDrawable is UniformScaledGraphic)
			{
				var thisGraphic = thisDrawable as UniformScaledGraphic;
				return thisGraphic.MaxHeight;
			}
			if (!thisDrawable.GetText().Equals(String.Empty))
			{
				return (int)thisDrawable.TextHeight;
			}
			return (int)thisDrawable.Height;
		}
		
		
		//same as above.  The precedence is "maxWidth" comes first, then text, then the original width
		public static int GetWidth(this Drawable thisDrawable)
		{
			if (thisDrawable is UniformScaledGraphic)
			{
				var thisGraphic = thisDrawable as UniformScaledGraphic;
				return thisGraphic.MaxWidth;
			}
			if (!thisDrawable.GetText().Equals(String.Empty))
			{
				// The alignment must equal "center" exactly, with matching case.
				if (thisDrawable.GetAlignment().Equals("center"))
				{
					//this one is trickier - for center alignment we need to use the text area width
					return (int)thisDrawable.TextAreaWidth;
				}
				//otherwise we use the width of the text
				return (int)thisDrawable.TextWidth;
			}
			return (int)thisDrawable.Width;
		}
	}
}
