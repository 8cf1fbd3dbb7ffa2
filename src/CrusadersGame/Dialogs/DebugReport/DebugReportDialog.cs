/*
 * Debug dialog listing a fixed set of reports, each a parameterless function that collects game
 * state into a text dump sent to the server. The static report list is built once, so
 * remaining-activation counts persist across every dialog instance. Each instance builds one
 * button per report in list order, so a button's index in buttons is also its report's index. Show
 * pauses any running tutorial and stores a close callback; closing runs that callback, and Hide
 * resumes the tutorial.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;
using System;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using System.Linq;

namespace CrusadersGame.Dialogs.DebugReport
{
	//this dialog is for debug related problems. THis exposes a set of parameterless functions that can report back to the server with data that can be used to investigate bugs on the server side 
	public class DebugReportDialog : Dialog
	{
		/// <summary>
		/// A single report entry; ActivationsRemaining counts down with each use, and -1 means
		/// unlimited.
		/// </summary>
		private class Report
		{
			public string Title;
			public string Description;
			public Func<string> Callback;
			public int ActivationsRemaining;
			public Report(string title, string desc, Func<string> callback, int? maxActivations = 1)
			{
				Title = title;
				Description = desc;
				Callback = callback;
				// A null maxActivations becomes -1; the decrement in ClickedButton clamps at -1,
				// so such a report never reaches 0 and is never disabled.
				ActivationsRemaining = maxActivations ?? -1;
			}
			public string GetFullTitle()
			{
				// The count is shown only while positive: 3 gives "Missing Slots (3)", while 0 or
				// -1 shows the bare title.
				return Title + (ActivationsRemaining > 0 ? (" (" + ActivationsRemaining + ")") : string.Empty);
			}
		}

		private static List<Report> reports;
		static DebugReportDialog()
		{
			reports = new List<Report>();
			reports.Add(new Report("Missing Slots", "MissingFormationSlots", DebugMissingSlots, 3));
			reports.Add(new Report("Stuck Monsters", "StuckMonsters", DebugMonsters, 3));
		}

		GenericDialogBackground background;

		List<DrawableButton> buttons = new List<DrawableButton>();

		CrusadersGameController controller;
		Action callbackFunction;

		public DebugReportDialog( Drawable parentClip ) : base( parentClip )
		{
			// Registers with the dialog manager so Update is driven while the dialog exists.
			DialogManager.Instance.AddDialogToUpdate(this);
			SetGameObjectName("Debug Report Dialog");


			// Buttons fill columns top-down from y 40 in 35-pixel steps; once y passes 400, a new
			// column starts 140 pixels to the right, so each column holds 11 buttons.
			const int itemVerticalSpace = 35;
			const int ItemHorizontalSpace = 140;
			int itemX = 25;
			int itemY = 40;
			const int MaxTileY = 400;
			for (int i = 0; i < reports.Count; i++ )
			{
				Report report = reports [i];
				DrawableButton button = new DrawableButton("Button_SimpleGreen", report.GetFullTitle());
				button.OnClick = () => { ClickedButton(button); };
				button.X = itemX;
				button.Y = itemY;
				itemY += itemVerticalSpace;
				if (itemY > MaxTileY)
				{
					itemY = 40;
					itemX += ItemHorizontalSpace;
				}
				button.MatchTextSize = false;
				button.SetWidth(120);
				addChild(button);
				buttons.Add(button);
			}
			// With the two current reports, itemX stays 25 and itemY ends at 110, giving max(375,
			// 190) by max(200, 130), which is 375 by 200; after a column wrap the height becomes
			// 420.
			int backgroundLayoutWidth = (int)Math.Max(375, itemX + 40 + 125);
			int backgroundLayoutHeight = (int)Math.Max(200, (itemX != 25 ? (MaxTileY + 20) : (itemY + 20)));

			background = new GenericDialogBackground("Debug", backgroundLayoutWidth, backgroundLayoutHeight, CloseClicked,false,true);
			// Inserted at index 0 so the background sits beneath the buttons in child order.
			addChildAt(background, 0);

			DialogWidth = backgroundLayoutWidth;
			DialogHeight = backgroundLayoutHeight;
		}

		private static string DebugMissingSlots()
		{
			CrusadersGameController controller = CrusadersGame.User.UserData.Instance.GameRef.GetGameScreen().gameController;
			// Returns null when any needed piece of game state is missing, which ClickedButton
			// treats as nothing to send.
			if (controller != null && controller.Formation != null && controller.Formation.Slots != null && controller.Area != null)
			{
				Monster frontmostMonster = controller.Area.GetFrontMonster(false, true, true, true, false, false, false);
				string ret = string.Format("Formation: AllWiped:{0,5}   CanDropMoreCrusaders:{1,5}   AttackingMonstersReached:{2,5}   frontmostColumn:{3,3}   numAttackingMonstersReached:{4,3}   numRangedAttackingMonsters:{5,3}",
				                           controller.Formation.AllWiped, controller.Formation.CanDropMoreCrusaders, controller.Formation.AttackingMonstersReached, controller.Formation.GetFrontmostTargetableColumn().MapN(v => v.ToString(), "N/A"),
				                           controller.Formation.NumAttackingMonstersReached, controller.Formation.NumRangedAttackingMonsters) + "\n\n";
				string s = string.Empty;
				foreach (FormationSlot slot in controller.Formation.Slots)
				{
					Hero hero = (slot.HasHero && slot.GetHero().Type == Hero.HeroType.Hero ? slot.GetHero() : null);
					bool slotAffected = false;
					if (frontmostMonster != null)
					{
						// A slot counts as reached when its base x is greater than the front
						// monster's x minus one slot width and a 20-pixel margin.
						if (slot.SlotBasePosition.x > frontmostMonster.X - FormationSlot.SlotSize - 20)
						{
							slotAffected = true;
						}
					}
					// s is empty for the first slot and a newline afterwards, so entries are
					// separated without a leading or trailing newline.
					ret += s + string.Format("Slot {0,2} (C:{1,2}): Hero {2,3}   Locked:{3,5}   HaveAttackingMonstersReached:{4,5}   frontMonsterReached:{5,5}   ContainsTargetableHero:{6,5}   attackingCount:{7,3}   rangedCount:{8,3}",
					                         slot.SlotID, slot.Column, hero.Map(h => h.Def.ID.ToString(), "N/A"), slot.Locked, slot.HaveAttackingMonstersReached, slotAffected,
					                         slot.ContainsTargetableHero, slot.NumAttackingMonstersReached, slot.NumRangedAttackingMonsters);
					s = "\n";
				}
				return ret;
			}
			return null;
		}

		private static string DebugMonsters()
		{
			
			CrusadersGameController controller = CrusadersGame.User.UserData.Instance.GameRef.GetGameScreen().gameController;
			if (controller != null && controller.Area != null)
			{
				string ret = string.Empty;
				string s = string.Empty;
				foreach (Monster monster in controller.Area.ActiveMonsters)
				{
					// Writes one line per active monster in the same newline-joined format,
					// listing attack targets as slot id with base position.
					ret += s + string.Format("Monster {0,15}({1,4}) active(p):{2,5}({3,2})  static:{4,5}  {6,5}/{7,5}[{5,1}]  alive:{8,5}  targets:{9}  range:{10,5}  minRanged:{11,5}  ind:{12,5}  speed:{13,5}  anim:{14,10}  MPC:{15,5}  attacking:{16,5}  attackable:{17,5}  pb:{18,5}  attack:{19,3}  ready:{20,5}  attackAct:{21,5}  waiting:{22,5}    at:({23,5},{24,5})  transitioning:{25,5}",
					                         monster.MonsterDef.Name, monster.MonsterDef.ID, monster.Active, monster.IsStaticMonster, monster.PauseCount, monster.CurrentHealthRangeIndex, monster.Health, monster.MaxHealth, monster.State.ToString(),
					                         string.Join(",", monster.CurrentAttackTargets.Select(target => string.Empty + target.SlotID + "[" + target.SlotBasePosition.x + "," + target.SlotBasePosition.y + "]").ToArray()), monster.IsInRangeOfAttackTarget, monster.AtMinRangedDistance, monster.Indestructible, monster.GetCurrentSpeed(), monster.CurrentAnimationName,
					                         monster.MovePathComplete, monster.Attacking, monster.Attackable, monster.IsPowerBoosting, monster.MonsterDef.Attack.Map(d => string.Empty + d.ID, "N/A"), monster.MonsterDef.Attack.Map(d => string.Empty + d.Ready, "N/A"), monster.MonsterDef.Attack.Map(d => string.Empty + d.Active, "N/A"), monster.WaitingMonsterKilled.MapN(d => string.Empty + d, "N/A"),
					                         monster.X, monster.Y, monster.Transitioning);
					s = "\n";
				}
				return ret;
			}
			return null;
		}

		private void ClickedButton(DrawableButton button)
		{
			int index = buttons.IndexOf(button);
			if (index != -1)
			{
				Report report = reports[index];
				// Reports at 0 are spent, while -1 keeps passing this check.
				if (report.ActivationsRemaining != 0)
				{
					// The count is spent before the callback runs, so a null result still uses up
					// an activation.
					report.ActivationsRemaining = Math.Max(-1, report.ActivationsRemaining - 1);
					string ret = report.Callback();
					button.SetButtonText(report.GetFullTitle(), "Tiamat14", "left");
					if (report.ActivationsRemaining == 0)
					{
						button.Enabled = false;
					}
					if (ret != null)
					{
						// -1 stands for a missing area or objective in the context lines.
						int areaLevel = -1;
						int objectiveID = -1;
						if (CrusadersGame.User.UserData.Instance.ActiveCampaignData != null)
						{
							if (CrusadersGame.User.UserData.Instance.ActiveCampaignData.CurrentArea != null)
							{
								areaLevel = CrusadersGame.User.UserData.Instance.ActiveCampaignData.CurrentArea.Level;
							}
							if (CrusadersGame.User.UserData.Instance.ActiveCampaignData.CurrentObjective != null)
							{
								objectiveID = CrusadersGame.User.UserData.Instance.ActiveCampaignData.CurrentObjective.ID;
							}
						}
						string contextLines = "  Area: " + areaLevel + "\n  ObjectiveID: " + objectiveID;
						SendReport("DebugReport: " + report.Description + "\n" + contextLines + "\n\n" + ret);
					}
					// Closes after any activation, whether or not a report was sent.
					CloseClicked();
				}
			}
		}

		private void SendReport(string report)
		{
			// Sends the text through the exception-reporting request, then confirms to the player.
			ServerRequests.Instance.ReportException(report, null);
			GameDialogs.Instance.ShowPrettyMessageBox("Report Sent!", string.Empty, "OK", null, null, false);
		}

		public void CloseClicked()
		{
			if (callbackFunction != null)
			{
				callbackFunction();
			}
			Hide();
		}
		
		public override void Hide(bool instant = false)
		{
			// Undoes the tutorial pause taken in Show, using the controller captured there.
			if (controller != null && controller.TutorialActive)
			{
				controller.TutorialController.ResumeAfterDialog();
			}
			base.Hide( instant );
		}

		public void Show(Action callbackFunction)
		{
			this.callbackFunction = callbackFunction;

			// Captured here so Hide can resume the same tutorial controller.
			controller = CrusadersGame.User.UserData.Instance.GameRef.GetGameScreen().gameController;
			if (controller != null && controller.TutorialActive)
			{
				controller.TutorialController.PauseForDialog();
			}

			Active = true;
			// Attaches to the parent clip on every show, before ShowDialog.
			parentClip.addChild(this);
			ShowDialog(null);
		}

		public override void Update(float timeElapsed)
		{
			base.Update(timeElapsed);
		}
	}
}
