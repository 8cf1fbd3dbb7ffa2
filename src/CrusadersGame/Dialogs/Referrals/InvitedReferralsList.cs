/*
 * A framed, scrollable list of referrals whose rows are pooled: the scroll window takes a row from
 * GetFriendItem, which draws from the pool, initializes it with the referral and claim callback
 * and sizes it to ItemWidth by ItemHeight, and gives rows back through ReturnFriendItem. Init
 * stores the list and callback and fills the window; Layout resizes and refills it.
 */
using CrusadersGame.Defs;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Referrals
{
    public class InvitedReferralsList : Drawable
    {
        /// <summary>
        /// Passed to each row built after Init; rows built earlier keep the callback they were
        /// given.
        /// </summary>
        private Action<Referral> onRewardClaim;

        private Drawable background = new Drawable("ContainerBox4");
        private ScrollWindow<Referral> friendWindow = new ScrollWindow<Referral>(8);
        private List<ReferralListItem> activeFriends = new List<ReferralListItem>();
        private ObjectPool<ReferralListItem> pooledFriends = new ObjectPool<ReferralListItem>();

        private List<Referral> friends;

        /// <summary>
        /// Row size used for every added item; Layout replaces ItemWidth with the inner width.
        /// </summary>
        public int ItemHeight = 58;
        public int ItemWidth = 500;

        /// <summary>
        /// Last laid-out height; Layout skips all work when asked for the same height again, even
        /// if the width differs.
        /// </summary>
        private int height;

        public InvitedReferralsList()
        {
            friendWindow.DisplayItemReturn = ReturnFriendItem;
            friendWindow.DisplayItemSource = GetFriendItem;

            friendWindow.ScrollBar.RemoveScrollBackground();

            background.NineRect = Drawable.DefaultNineRect;

            friendWindow.RemoveScrollBar();

            addChild(background);
            addChild(friendWindow);
        }

        private Drawable GetFriendItem(Referral friend)
        {
            ReferralListItem listItem = pooledFriends.GetNextObject();
            activeFriends.Add( listItem );

            listItem.Init(friend, onRewardClaim);
            listItem.Layout(ItemWidth, ItemHeight);

            return listItem;
        }

        private void ReturnFriendItem(Drawable item)
        {
            var friendItem = (ReferralListItem)item;
            activeFriends.Remove(friendItem);
            pooledFriends.ReturnObject(friendItem);
        }

        /// <summary>
        /// Must run before Layout, since refilling iterates the stored list.
        /// </summary>
        public void Init(List<Referral> friends, Action<Referral> onRewardClaim)
        {
            this.friends = friends;
            this.onRewardClaim = onRewardClaim;

            AddWindowItems();
        }

        /// <summary>
        /// Adds to the window only; a later refill keeps this referral only if the stored list
        /// holds it.
        /// </summary>
        public void AddFriend(Referral friend)
        {
            friendWindow.AddItem(friend, ItemWidth, ItemHeight);
        }

        public void Layout(int width, int height)
        {
            if (this.height == height)
                return;

            this.height = height;

            background.Width = width;
            background.Height = height;

            friendWindow.X = 4;
            friendWindow.Y = 4;

            // Leaves a 4-unit margin on each side: width 500 and height 300 give a 492 by 292
            // window at (4, 4), with the scroll bar rect starting at 497.
            int internalWidth = width - 8;

            ItemWidth = internalWidth;
            AddWindowItems();
            friendWindow.SetScrollBarRect(internalWidth + 5, null, 16, null, 3);
            friendWindow.Layout(internalWidth, height - 8);
        }

        private void AddWindowItems()
        {
            friendWindow.Clear();

            foreach (var friend in friends)
                friendWindow.AddItem(friend, ItemWidth, ItemHeight);
        }
    }
}
