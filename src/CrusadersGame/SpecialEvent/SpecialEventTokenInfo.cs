/*
 * Holds one event's token settings and the player's token counts. UserCount is the full total and
 * bufferedAmount is the part not yet shown, so DisplayCount is their difference. Adding or
 * removing tokens fires both token events, buffering fires neither, and unbuffering fires only the
 * display event.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.User;
using UnityGameEngine.Utilities;

namespace CrusadersGame.SpecialEvent
{
	public class SpecialEventTokenInfo
	{
		public SpecialEventTokenInfo(SpecialEventHandler fromEvent, Dictionary<string, object> details)
		{
			FromEvent = fromEvent;
			Name = SafeRead.GetString(details, "name");
			NamePlural = SafeRead.GetString(details, "name_plural");
			WinEvery = SafeRead.Int(details, "win_every");
			WinRange = SafeRead.Int(details, "win_range");
			GraphicID = SafeRead.Int(details, "graphic_id");
			MiniGraphicID = SafeRead.Int(details, "mini_graphic_id");
		}

		public SpecialEventHandler FromEvent;
		public string Name;
		public string NamePlural;
		public int WinEvery;
		public int WinRange;
		public int GraphicID;
		public int MiniGraphicID;
		public int LastOfflineTokens = 0;
		public int UserCount = 0;
		// Amount of tokens generated while an ad is playing (flush after a buffer period)
		protected int bufferedAmount = 0;

		// User bank - Tokens currently displayed
		public int DisplayCount
		{
			get
			{
				// Example: UserCount 10 with 3 buffered displays 7.
				return UserCount - bufferedAmount;
			}
		}

		public void AddTokens(int tokens)
		{
			UserCount += tokens;
			UserData.Instance.EventDispatcher.FireEventTokensChanged();
			UserData.Instance.EventDispatcher.FireEventDisplayTokensChanged();
		}

		public void RemoveTokens(int tokens)
		{
			// Clamps at zero: 3 minus 5 leaves 0.
			UserCount = Math.Max(0, UserCount - tokens);
			UserData.Instance.EventDispatcher.FireEventTokensChanged();
			UserData.Instance.EventDispatcher.FireEventDisplayTokensChanged();
		}

		public void AddBufferedTokens(int tokens)
		{
			// Counts the tokens in the total but hides them from DisplayCount; callers fire any
			// events.
			UserCount += tokens;
			bufferedAmount += tokens;
		}

		public void UnBufferTokens(int tokens)
		{
			// Decrease the buffer amount
			bufferedAmount = Math.Max(0, bufferedAmount - tokens);
			UserData.Instance.EventDispatcher.FireEventDisplayTokensChanged();
		}
	}
}
