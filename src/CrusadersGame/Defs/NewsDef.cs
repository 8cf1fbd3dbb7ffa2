/*
 * Holds one news item read from a string-keyed dictionary. The data constructor passes a non-null
 * dictionary to ReadData, which copies each key that is present into its field and leaves absent
 * ones at their defaults. Each entry of the buttons list becomes a ButtonDetails, and the picture
 * name is prefixed with the web root and a news image folder.
 */
using System.Collections.Generic;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class NewsDef : DataDef
    {
        /// <summary>
        /// One button of a news item; any of its three keys that is absent becomes an empty string
        /// rather than null.
        /// </summary>
        public struct ButtonDetails
        {
            public string Text;
            public string Action;
            public string URL;

            public ButtonDetails(Dictionary<string, object> details)
            {
                this.Text = (details.ContainsKey("text") ? SafeRead.GetString(details, "text") : string.Empty);
                this.Action = (details.ContainsKey("action") ? SafeRead.GetString(details, "action") : string.Empty);
                this.URL = (details.ContainsKey("URL") ? SafeRead.GetString(details, "URL") : string.Empty);
            }
        }

        public string Version = string.Empty;

        public string Title = string.Empty;

        public string Content = string.Empty;

        public string PictureURL = string.Empty;

        public bool IsSticky;

        public int Timestamp;

        public List<int> Networks = new List<int>();

        public string StartDate = string.Empty;

        public string EndDate = string.Empty;

        public List<ButtonDetails> Buttons = new List<ButtonDetails>();

        public NewsDef()
            : base(null)
        {
        }

        public NewsDef(Dictionary<string, object> data)
            : base(null)
        {
            if (data != null)
            {
                ReadData(data);
            }
        }

        /// <summary>
        /// Expects data to be non-null, since ContainsKey is called on it directly; the data
        /// constructor checks this before calling.
        /// </summary>
        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("id"))
            {
                ID = SafeRead.Int(data, "id");
            }
            // Read after id, so when both keys exist news_id decides the ID.
            if (data.ContainsKey("news_id"))
            {
                ID = SafeRead.Int(data, "news_id");
            }
            if (data.ContainsKey("version"))
            {
                Version = SafeRead.GetString(data, "version");
            }
            if (data.ContainsKey("title"))
            {
                Title = SafeRead.GetString(data, "title");
            }
            if (data.ContainsKey("content"))
            {
                Content = SafeRead.GetString(data, "content");
            }
            if (data.ContainsKey("date"))
            {
                StartDate = SafeRead.GetString(data, "date");
            }
            if (data.ContainsKey("timestamp"))
            {
                Timestamp = SafeRead.Int(data, "timestamp");
            }
            if (data.ContainsKey("is_sticky"))
            {
                // Only the number 1 counts as sticky; 0, 2 or any other value gives false.
                IsSticky = SafeRead.Int(data, "is_sticky") == 1;
            }
            if (data.ContainsKey("buttons"))
            {
                List<Dictionary<string, object>> list = SafeRead.ListDictStrObj(data, "buttons");
                // Buttons keep the order of the source list and are appended to whatever Buttons
                // already holds.
                for (int i = 0; i < list.Count; i++)
                {
                    Buttons.Add(new ButtonDetails(list[i]));
                }
            }
            if (data.ContainsKey("picture"))
            {
                PictureURL = SafeRead.GetString(data, "picture");
                // A picture value of "a.png" becomes WebRoot + "images/news_images/a.png", so the
                // field holds the joined path, not the bare name.
                PictureURL = GameSettings.WebRoot + "images/news_images/" + PictureURL;
            }
        }
    }
}
