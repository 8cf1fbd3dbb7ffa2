/*
 * A thin dialog wrapper around a NewsletterPanel. Show initialises the panel before opening the
 * dialog, and the panel's OnClose hides the dialog.
 */
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using UnityGameEngine.Dialogs;

namespace CrusadersGame.Dialogs
{
    public class NewsletterDialog : Dialog
    {
        private NewsletterPanel newsletterPanel = new NewsletterPanel();

        public NewsletterDialog(Drawable parentClip)
            : base(parentClip)
        {
            addChild(newsletterPanel);
            // Closing from inside the panel goes through this dialog's Hide, so the whole dialog
            // closes.
            newsletterPanel.OnClose = () =>{Hide();};
        }

        public void Show()
        {
            newsletterPanel.Init();
            ShowDialog();
        }

        public override void Hide(bool instant = false)
        {
            base.Hide(instant);
        }
    }
}
