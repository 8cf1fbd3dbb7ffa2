/*
 * Reads one change log entry, with its version, title, content, date string and integer timestamp,
 * from a string-keyed record.
 */
using System.Collections.Generic;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
	public class ChangeLogDef : DataDef
	{
		public int Timestamp;

		public string Version = string.Empty;

		public string Title = string.Empty;

		public string Content = string.Empty;

		public string Date = string.Empty;

		public ChangeLogDef()
			: base(null)
		{
		}

		public ChangeLogDef(Dictionary<string, object> data)
			: base(null)
		{
			if (data != null)
			{
				this.ReadData(data);
			}
		}

		/// <summary>
		/// Each field is set only when its key is present, so a missing key leaves the empty-string
		/// or zero default, or the value from an earlier call.
		/// </summary>
		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("id"))
			{
				base.ID = SafeRead.Int(data, "id");
			}
			if (data.ContainsKey("version"))
			{
				this.Version = SafeRead.GetString(data, "version");
			}
			if (data.ContainsKey("title"))
			{
				this.Title = SafeRead.GetString(data, "title");
			}
			if (data.ContainsKey("content"))
			{
				this.Content = SafeRead.GetString(data, "content");
			}
			if (data.ContainsKey("date"))
			{
				this.Date = SafeRead.GetString(data, "date");
			}
			if (data.ContainsKey("timestamp"))
			{
				this.Timestamp = SafeRead.Int(data, "timestamp");
			}
		}
	}
}
