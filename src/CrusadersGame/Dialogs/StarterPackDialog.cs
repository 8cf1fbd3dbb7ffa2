using System.Collections.Generic;
using CrusadersGame.Dialogs.PackageDeals;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.User;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
    /// <summary>
    /// The starter packs side by side. A click opens that pack's deal dialog; a pack bought there
    /// leaves the list, and once none is left the combined notification goes too. Inside another
    /// container the dialog draws no background of its own.
    /// </summary>
    public class StarterPackDialog : Dialog
    {
        private const int Padding = 20;

        private GenericDialogBackground background;
        private List<StarterPackButton> buttons = new List<StarterPackButton>();
        private List<UserPackageDealsHandler.PackageDealDetails> data;
        private CrusadersGameController controller;
        private TopNotification<List<UserPackageDealsHandler.PackageDealDetails>> notifications;
        private bool isInnerContainer;

        public StarterPackDialog(Drawable parentClip) : base(parentClip)
        {
            background = new GenericDialogBackground("Starter Packs", 400, 300, () => Hide());
            ClickBackgroundToClose = true;
        }

        public void Init(List<UserPackageDealsHandler.PackageDealDetails> data, CrusadersGameController controller, TopNotification<List<UserPackageDealsHandler.PackageDealDetails>> notifications, bool isInnerContainer, string title)
        {
            // Callers may hand over every deal; only those with a starter-pack graphic are shown,
            // from a copy, so a purchase here leaves their list as it was.
            this.data = data.FindAll(deal => deal.StarterPackDialogGraphicID != 0);
            this.controller = controller;
            this.notifications = notifications;
            this.isInnerContainer = isInnerContainer;
            background.SetTitle(title);
        }

        public void Show()
        {
            Build();
            ShowDialog(null);
        }

        private void Build()
        {
            removeChild(background);
            foreach (var button in buttons)
                removeChild(button);
            buttons.Clear();
            if (!isInnerContainer)
                addChild(background);

            float x = Padding;
            int height = 0;
            foreach (var deal in data)
            {
                var button = new StarterPackButton();
                button.Init(deal, null, null, ButtonClicked);
                button.Layout(button.GetWidth(), button.GetHeight());
                button.X = x;
                x += button.GetWidth() + Padding;
                height = System.Math.Max(height, button.GetHeight());
                buttons.Add(button);
                addChild(button);
            }
            DialogWidth = (int)x;
            DialogHeight = height + 2 * Padding + (isInnerContainer ? 0 : (int)background.TitleBoxHeight);
            background.Layout(DialogWidth, DialogHeight);
            foreach (var button in buttons)
                button.Y = isInnerContainer ? Padding : background.BottomOfTitleBar + Padding;
        }

        private void ButtonClicked(StarterPackButton button)
        {
            GameDialogs.Instance.ShowPackageDealsDialog(button.Deal, PackPurchased, controller);
        }

        private void PackPurchased(UserPackageDealsHandler.PackageDealDetails deal)
        {
            data.Remove(deal);
            if (data.Count > 0)
            {
                Build();
                return;
            }
            // A notification that was never posted has no stack to leave.
            if (notifications.ParentStack != null)
                notifications.ParentStack.RemoveNotification(notifications);
            Hide();
        }

        public override IGamepadElement[] GetAllGamepadElements()
        {
            return buttons.ToArray();
        }

        public override IGamepadElement GetDefaultGamepadElement()
        {
            return buttons.Count > 0 ? buttons[0] : null;
        }
    }
}
