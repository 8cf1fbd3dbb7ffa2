/*
 * Shows a scrollable list of GraphicDef entries with a scroll bar and reports clicks through
 * OnItemSelected. SetGraphics wraps each def in a RecycledScrollItem that takes a row from an
 * object pool through GetGraphicFileListItem and gives it back through ReturnGraphicFileListItem.
 * Pooled rows forward flicks and presses to the scroll bar, so dragging a row scrolls the list.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using System.Collections.Generic;
using System;

namespace UnityGameEngine.Dialogs.EngineStats
{
	public class GraphicFileList : Drawable
	{
		ScrollPaneVHRecycling<GraphicDef, GraphicFileListItem> filePane = new ScrollPaneVHRecycling<GraphicDef, GraphicFileListItem>();
		ObjectPool<GraphicFileListItem> fileListItemPool = new ObjectPool<GraphicFileListItem>();
		ScrollBar scrollBar = new ScrollBar();
		int height = 400;
		int width = 230;
		
		public GraphicFileList()
		{
			scrollBar.SetScrollPane(filePane);
			scrollBar.Init("ScrollButtonUp", "ScrollBG", "InventoryScroller", false, 450);
			SetSize(width, height);
			addChild(filePane);
			addChild(scrollBar);
		}

		public void SetSize(int width, int height)
		{
			this.width = width;
			this.height = height;
			// Leaves a 50-pixel margin above and below: a height of 400 gives a 300-high pane and
			// bar starting at Y 50.
			int yoff = 50;
			scrollBar.SetHeight(height - yoff * 2);
			filePane.Init(height - yoff * 2, 1, false);
			filePane.UpdateItemPositions();
			
			scrollBar.X = filePane.X + width - scrollBar.Width;
			scrollBar.Y = yoff;
			
			
			filePane.Y = yoff;


		}
		public Action<GraphicDef> OnItemSelected;
		public void SetGraphics(List<GraphicDef> graphicDefs)
		{
			filePane.ClearPane();
			for(int i = 0; i < graphicDefs.Count; i++)
			{
				RecycledScrollItem<GraphicDef, GraphicFileListItem> gfli = new RecycledScrollItem<GraphicDef, GraphicFileListItem>(graphicDefs[i], 120, 21, GetGraphicFileListItem, ReturnGraphicFileListItem);
				filePane.AddItem(gfli);
			}
		}
		public GraphicFileListItem GetGraphicFileListItem(GraphicDef def)
		{
			GraphicFileListItem item = fileListItemPool.GetNextObject();
			// A pooled row with a null Def has never been set up. Handlers are added only then, so
			// reusing a row doesn't stack duplicate subscriptions.
			if(item.Def == null)
			{
				item.OnClick += SelectItem;
				item.background.Events.MouseFlick += scrollBar.Flicked;
				item.background.Events.MouseDown += scrollBar.BeginTouchScroll;
			}
			item.Init(def);
			// Rows are sized to the list's current width, not their own default.
			item.SetWidth(width);
			return item;
		}

		public void ReturnGraphicFileListItem(Drawable returnItem)
		{
			fileListItemPool.ReturnObject((GraphicFileListItem)returnItem);
		}

		public void SelectItem(GraphicFileListItem item)
		{
			if(OnItemSelected != null)
			{
				OnItemSelected(item.Def);
			}
		}
	}
}
