using System;
using System.Collections.Generic;
using Engine.Core;
using Engine.Display;
using UnityEngine;

namespace Engine.Dialogs
{
	/// <summary>
	/// Owns the three layers above the screens: dialogs, the UI layer for tooltips and dragged
	/// items above them, and the tutorial layer on top. Dialogs are asked for by their full type
	/// name; a hidden one of that type is handed out again, otherwise a new one is made on the
	/// layer asked for.
	/// </summary>
	public class DialogManager
	{
		public enum UseLayer
		{
			Dialogs,
			UI,
			Tutorial
		}

		private static volatile DialogManager _instance;
		private static object _lock = new object();

		private DialogLayer dialogLayer = new DialogLayer("DialogLayer");
		private DialogLayer uiLayer = new DialogLayer("UILayer");
		private DialogLayer tutorialLayer = new DialogLayer("TutorialLayer");

		private List<Dialog> dialogs = new List<Dialog>();

		private DialogManager()
		{
		}

		public static DialogManager Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_lock)
					{
						if (_instance == null)
						{
							_instance = new DialogManager();
						}
					}
				}

				return _instance;
			}
		}

		/// <summary>
		/// Puts the layers on top of everything parent holds so far.
		/// </summary>
		public void Init(Drawable parent)
		{
			parent.addChild(dialogLayer);
			parent.addChild(uiLayer);
			parent.addChild(tutorialLayer);
		}

		public Drawable GetUILayer()
		{
			return uiLayer;
		}

		public Drawable GetTutorialLayer()
		{
			return tutorialLayer;
		}

		private DialogLayer GetLayer(UseLayer layer)
		{
			switch (layer)
			{
				case UseLayer.UI:
					return uiLayer;
				case UseLayer.Tutorial:
					return tutorialLayer;
				default:
					return dialogLayer;
			}
		}

		/// <summary>
		/// typeName is the dialog's full type name, e.g. "Engine.Dialogs.MessageBox". The dialog is
		/// not shown; its own Show does that.
		/// </summary>
		public Dialog GetDialog(string typeName, UseLayer layer)
		{
			DialogLayer parent = GetLayer(layer);

			for (int i = 0; i < dialogs.Count; i++)
			{
				Dialog d = dialogs[i];
				if (d.ParentClip == parent && !d.Active && !d.HasParent && d.GetType().FullName == typeName)
				{
					return d;
				}
			}

			Type type = Type.GetType(typeName);
			Dialog dialog = (Dialog)Activator.CreateInstance(type, new object[] { parent });
			dialogs.Add(dialog);
			return dialog;
		}

		/// <summary>
		/// The shown dialog of that type on that layer, or null.
		/// </summary>
		public Dialog GetActiveDialog(string typeName, UseLayer layer)
		{
			DialogLayer parent = GetLayer(layer);

			for (int i = 0; i < dialogs.Count; i++)
			{
				Dialog d = dialogs[i];
				if (d.ParentClip == parent && d.Active && d.GetType().FullName == typeName)
				{
					return d;
				}
			}
			return null;
		}

		public int GetNumActiveDialogs()
		{
			int count = 0;
			for (int i = 0; i < dialogs.Count; i++)
			{
				if (dialogs[i].Active)
				{
					count++;
				}
			}
			return count;
		}

		public int ActiveDialogCount
		{
			get { return GetNumActiveDialogs(); }
		}

		/// <summary>
		/// Shaded blockers now behind dialogs; while there is one, clicks do not reach the game.
		/// </summary>
		public int ActiveBlockers
		{
			get { return dialogLayer.ActiveBlockers; }
		}

		public void UpdateBlockers()
		{
			dialogLayer.UpdateBlockers();
			uiLayer.UpdateBlockers();
			tutorialLayer.UpdateBlockers();
		}

		/// <summary>
		/// The dialog's Update runs every frame until it finishes hiding.
		/// </summary>
		public void AddDialogToUpdate(Dialog dialog)
		{
			EnterFrameManager.Instance.Add(dialog, dialog.Update);
		}

		public Dialog ShowMessageBox(string message, string okText, string closeText, MessageBox.MessageBoxCallback callbackFunction = null, int? width = null, int? height = null)
		{
			MessageBox box = (MessageBox)GetDialog("Engine.Dialogs.MessageBox", UseLayer.Dialogs);
			box.Show(message, okText, closeText, callbackFunction, width, height);
			return box;
		}

		public Dialog ShowErrorBox(string message, float showTime = 1)
		{
			ErrorBox box = (ErrorBox)GetDialog("Engine.Dialogs.ErrorBox", UseLayer.Dialogs);
			box.Show(message, showTime);
			return box;
		}

		public LoadingTextBox ShowLoadingTextBox(string message, float delay = 0)
		{
			LoadingTextBox box = (LoadingTextBox)GetDialog("Engine.Dialogs.LoadingTextBox", UseLayer.Dialogs);
			box.Show(message, delay);
			return box;
		}

		public void ShowEngineStatsDialog()
		{
			EngineStats.EngineStatsDialog dialog = (EngineStats.EngineStatsDialog)GetDialog("Engine.Dialogs.EngineStats.EngineStatsDialog", UseLayer.Dialogs);
			dialog.Show();
		}

		public void PromptCloseGame()
		{
			ShowMessageBox("Do you want to quit the game?", "Quit", "Cancel", (quit) =>
			{
				if (quit)
				{
					Application.Quit();
				}
			});
		}

		/// <summary>
		/// The device's back button goes to the top dialog; with none open it asks whether to quit.
		/// </summary>
		public void BackPressed()
		{
			Dialog top = dialogLayer.GetTopDialog();
			if (top != null && top.Active)
			{
				top.BackPressed();
			}
			else
			{
				PromptCloseGame();
			}
		}

		public void HideAllActiveDialogs()
		{
			for (int i = 0; i < dialogs.Count; i++)
			{
				if (dialogs[i].Active)
				{
					dialogs[i].Hide();
				}
			}
		}

		/// <summary>
		/// Before a reload every open dialog goes at once, since the game they belong to is gone;
		/// none is kept for reuse, so the reloaded game builds them in its language.
		/// </summary>
		public void DismissReloadDialogs()
		{
			for (int i = 0; i < dialogs.Count; i++)
			{
				if (dialogs[i].Active)
				{
					dialogs[i].Hide(true);
				}
			}
			dialogs.Clear();
		}

		public void ResolutionChanged(int width, int height)
		{
			dialogLayer.ResolutionChanged(width, height);
			uiLayer.ResolutionChanged(width, height);
			tutorialLayer.ResolutionChanged(width, height);

			for (int i = 0; i < dialogs.Count; i++)
			{
				if (dialogs[i].Active)
				{
					dialogs[i].ResolutionChanged(width, height);
				}
			}
		}
	}
}
