/*
 * True when every active dialog is an instance of one of the allowed types, subclasses included;
 * no active dialogs gives true. DialogCondition supplies the re-check on active dialog changes.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine.Dialogs;

namespace CrusadersGame.Tutorial.Conditions
{
	public class NoGameDialogsCondition : DialogCondition
	{
		public static readonly HashSet<Type> AllowedDialogs = new HashSet<Type>() {
			typeof(LoadingTextBox),
			typeof(DownloadingBox),
			typeof(DownloadingBoxSubtle),
			typeof(Notification)};

		public NoGameDialogsCondition()
		{
		}

		public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
		{
			foreach (var dialog in DialogManager.Instance.ActiveDialogs)
			{
				bool contains = false;
				foreach (var allowedType in AllowedDialogs)
				{
					// IsAssignableFrom lets subclasses of an allowed type pass as well.
					if (allowedType.IsAssignableFrom(dialog.GetType()))
					{
						contains = true;
						break;
					}
				}
				// A single dialog outside the set is enough to fail.
				if (!contains)
				{
					return false;
				}
			}
			return true;
		}
	}
}
