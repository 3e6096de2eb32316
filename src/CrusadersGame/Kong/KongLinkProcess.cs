/*
 * Runs one attempt to link a device account with a Kong account and reports the outcome through a
 * callback. Start ends at once through Done when the Kong user's ID is on the blocked list;
 * otherwise it shows a link dialog. Accepting that dialog opens a chooser, and the chosen
 * direction sends a server link request. Each path ends in Done, which resumes a paused tutorial,
 * updates the blocked list, calls the callback and clears Running. The chooser's choice and the
 * error-dialog flag are kept in fields between these asynchronous callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Utilities;
using Engine.UserLogin;
using Engine.Dialogs;
using CrusadersGame.Dialogs.KongLink;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Kong
{
	public class KongLinkProcess
	{
		/// <summary>
		/// NoLink is pinned to 0, so a default value means no link; the other two follow as 1 and 2
		/// and name the direction in which the server call succeeded.
		/// </summary>
		public enum LinkDialogResults
		{
			NoLink = 0,
			LinkKongToMobile,
			LinkMobileToKong
		}
		
		private KongAccountInfo kongInfo;
		private KongInternalAccountInfo internalInfo;
		
		/// <summary>
		/// Start ignores calls while this is true, and Done clears it only after the callback has
		/// run, so a Start made from inside the callback returns without doing anything.
		/// </summary>
		private bool running = false;
		public bool Running { get { return running; } }
		
		private bool showErrorDialogs;
		
		private DeviceUser currentUser;
		private CrusadersGameController controller;
		
		/// <summary>
		/// Decides whether Done adds this Kong user's ID to the blocked list or removes it; it is
		/// reset at each Start.
		/// </summary>
		private bool dontShowAgain = false;

		private Action<LinkDialogResults> callback;
		
		public KongLinkProcess()
		{
		}
		
		public void Start(DeviceUser currentUser,
						  CrusadersGameController controller,
						  KongAccountInfo kongInfo,
		                  KongInternalAccountInfo internalInfo,
		                  bool showErrorDialogs,
		                  bool forceShowLink,
		                  Action<LinkDialogResults> callback)
		{
			if (running)
				return;
			
			running = true;
			dontShowAgain = false;
			
			this.currentUser = currentUser;
			this.controller = controller;
			this.showErrorDialogs = showErrorDialogs;
			
			this.callback = callback;
			
			this.kongInfo = kongInfo;
			this.internalInfo = internalInfo;

			// The Kong user ID is turned into a string to match the blocked-list entries;
			// forceShowLink shows the dialog even for a blocked ID.
			bool showDialog = forceShowLink || !KongAccountLinkHandler.Instance.BlockedLinkIds.Contains(string.Empty + kongInfo.KongUserID);
			if (!showDialog)
			{
				// Keeps the ID blocked, since Done otherwise removes it.
				dontShowAgain = true;
				Done(LinkDialogResults.NoLink);
				return;
			}
			GameDialogs.Instance.ShowKongLinkDialog(controller, kongInfo, internalInfo, LinkDialogCallback);
		}
		
		private void LinkDialogCallback(bool linkAccounts, bool dontShow)
		{
			KongAccountLinkHandler.Log("Dialog closed " + linkAccounts + " " + dontShow);
			
			// The don't-show choice only counts when the user declines to link; choosing to link
			// leaves dontShowAgain false, so Done unblocks the ID.
			if (!linkAccounts)
			{
				if (dontShow)
				{
					dontShowAgain = true;
				}
			}
			if (linkAccounts)
			{
				GameDialogs.Instance.ShowKongLinkChooserDialog(controller,
				                                          kongInfo,
				                                          internalInfo,
				                                          ChooseLinkCallback);
			}
			else
			{
				Done(LinkDialogResults.NoLink);
			}
		}
		
		private void ChooseLinkCallback(KongLinkChooserDialog.LinkChoice choice)
		{
			// Stored for LinkCallCallback, which turns it into the result once the server answers.
			this.choice = choice;
			switch (choice)
			{
				case KongLinkChooserDialog.LinkChoice.Cancel:
				{
					Done(LinkDialogResults.NoLink);
					break;
				}
				case KongLinkChooserDialog.LinkChoice.LinkKongToMobile:
				{
					// Both directions use the same server request, with the flag false here and
					// true for mobile-to-Kong; if the account info rules this direction out, the
					// run ends as NoLink with no request.
					if (internalInfo.CanLinkKongToMobile)
					{
						ServerRequests.Instance.LinkKongAccountForMobile(currentUser.DeviceAccountUserID, currentUser.DeviceAccountHash, 
																  kongInfo.KongUserID, kongInfo.AuthToken, false,
						                                          LinkCallCallback);
					}
					else
					{
						Done(LinkDialogResults.NoLink);
					}
					break;
				}
				case KongLinkChooserDialog.LinkChoice.LinkMobileToKong:
				{
					if (internalInfo.CanLinkMobileToKong)
					{
						ServerRequests.Instance.LinkKongAccountForMobile(currentUser.DeviceAccountUserID, currentUser.DeviceAccountHash, 
																  kongInfo.KongUserID, kongInfo.AuthToken, true,
						                                          LinkCallCallback);
					}
					else
					{
						Done(LinkDialogResults.NoLink);
					}
					break;
				}
			}
		}
		
		private void LinkCallCallback(Dictionary<string, object> details)
		{
			// Success needs a non-null reply whose "okay" key reads true; a missing reply or key
			// counts as failure. Any choice other than LinkKongToMobile maps to LinkMobileToKong.
			if (details != null && details.ContainsKey("okay") && SafeRead.Bool(details, "okay"))
			{
				Done(choice == KongLinkChooserDialog.LinkChoice.LinkKongToMobile ? 
					 LinkDialogResults.LinkKongToMobile : LinkDialogResults.LinkMobileToKong);
			}
			else
			{
				if (showErrorDialogs)
				{
					// An active tutorial is paused while the error box is up; dialogUp tells Done
					// to resume it, and Done runs only when the box is closed.
					if (controller != null && controller.TutorialActive)
						controller.TutorialController.PauseForDialog();
					
					dialogUp = true;
					DialogManager.Instance.ShowMessageBox("Failed to link accounts!", "Aww", "Shucks", (_) => Done(LinkDialogResults.NoLink));
				}
				else
				{
					Done(LinkDialogResults.NoLink);
				}
			}
		}
		
		private KongLinkChooserDialog.LinkChoice choice;
		
		private bool dialogUp = false;
		
		private void Done(LinkDialogResults results)
		{
			if (dialogUp)
			{
				dialogUp = false;
				if (controller != null && controller.TutorialActive)
					controller.TutorialController.ResumeAfterDialog();
			}
			
			// Every finished run rewrites the block entry. For example, a forced run on a blocked
			// ID where the user does not tick don't-show removes the block.
			if (dontShowAgain)
				KongAccountLinkHandler.Instance.AddBlockedLinkId(string.Empty + kongInfo.KongUserID);
			else
				KongAccountLinkHandler.Instance.RemoveBlockedLinkId(string.Empty + kongInfo.KongUserID);
			
			if (callback != null)
				callback(results);
			
			running = false;
		}
	}
}
