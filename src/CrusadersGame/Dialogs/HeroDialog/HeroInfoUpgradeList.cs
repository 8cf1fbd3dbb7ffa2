/*
 * Presents a hero's upgrade definitions as a scrolling list of pooled item views. Init stores the
 * controller and hero, sizes every upgrade with one reusable measuring item, and registers each
 * upgrade with the scroll window at that height. The window gets views through GetListItem and
 * gives them back through ReturnListItem, both backed by one object pool. When the list is empty,
 * a centered message is shown instead.
 */
using System.Collections.Generic;

using UnityEngine;

using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;
using CrusadersGame.Effects;
namespace CrusadersGame.Dialogs.HeroDialog {
		public class HeroInfoUpgradeList : Drawable {

				private int	width;
				private int	height;
				private CrusadersGameController controller;
				private Hero hero;
				private ScrollWindow<UpgradeDef> scrollWindow = new ScrollWindow<UpgradeDef>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);

				// no items text
				private Drawable noUpgradesText = new Drawable();

				// item draw
				private string text = string.Empty;
				private string font = "Verdana12";
				private string textAlign = "left";

				// sizing
				private HeroInfoLevelUpgradeItem measurementItem = new HeroInfoLevelUpgradeItem();

				// display item pool
				private ObjectPool<HeroInfoLevelUpgradeItem> lineItemPool = new ObjectPool<HeroInfoLevelUpgradeItem>();

				public HeroInfoUpgradeList () : base () {
						SetGameObjectName("HeroInfoUpgradeList");
						addChild(scrollWindow);

						// Routes the scroll window's requests for item views to the pool-backed
						// methods below.
						scrollWindow.DisplayItemSource = GetListItem;
						scrollWindow.DisplayItemReturn = ReturnListItem;
						
						noUpgradesText.TextAreaWidth = 200;
						noUpgradesText.SetText("No upgrades unlocked.", "Tiamat20", "center");
				}

				public ScrollBar ScrollBar {
						get { return scrollWindow.ScrollBar; }
				}

				public ScrollWindow<UpgradeDef> ScrollWindow {
						get { return scrollWindow; }
				}

				/// <summary>
				/// Reuses a single item for sizing, so it relies on controller and hero already
				/// being set by Init.
				/// </summary>
				public float MeasureItem (UpgradeDef upgrade) {
						measurementItem.Init(upgrade, controller, hero);
						return measurementItem.Height;
				}

				public void Init (List<UpgradeDef> upgrades, CrusadersGameController controller, Hero hero) {
						this.hero = hero;
						this.controller = controller;

						scrollWindow.Clear();

						foreach (UpgradeDef upgrade in upgrades) {
								// Row height is the measured item height cut to an int plus 2
								// pixels of spacing. Width is whatever the last sized Layout
								// stored, which is 0 until one runs.
								scrollWindow.AddItem(upgrade, width, (int) MeasureItem(upgrade) + 2);
						}

						// Removing the message first keeps repeated Init calls from leaving it up
						// after upgrades appear.
						removeChild(noUpgradesText);
						if (upgrades.Count == 0) {
								addChild(noUpgradesText);
						}

						Layout();

						scrollWindow.SetScrollPercent(0);
				}

				public Drawable GetListItem (UpgradeDef upgrade) {
						HeroInfoLevelUpgradeItem item = lineItemPool.GetNextObject();

						item.Init(upgrade, controller, hero);
						item.SetGameObjectName("Upgrade");

						return item;
				}

				public void ReturnListItem (Drawable returnItem) {
						lineItemPool.ReturnObject(returnItem);
				}

				/// <summary>
				/// A value of -1 keeps the stored size, so Layout() with no arguments re-applies
				/// the last width and height.
				/// </summary>
				public void Layout (int width = -1, int height = -1) {
						if (width != -1) this.width = width;
						if (height != -1) this.height = height;

						scrollWindow.Layout(this.width, this.height, 1, new Vector2(0, 14), true);
						scrollWindow.X = 0;
						scrollWindow.Y = 0;
						scrollWindow.Enabled = true;

						// Centers the 200-wide message, so a 400-wide list gives X = 100.
						noUpgradesText.X = (this.width - noUpgradesText.TextAreaWidth) / 2;
						noUpgradesText.Y = 100;
				}
		}
}
