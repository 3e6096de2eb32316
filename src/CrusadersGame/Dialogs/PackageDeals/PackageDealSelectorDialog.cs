/*
 * Show keeps the group notification and the callback, and replaces the deal buttons with one per
 * deal, stacked downward. It then sizes the dialog to fit them. Clicking a deal opens the
 * single-deal dialog with DealAnswered as its answer. A purchase there closes the selector;
 * closing the deal without buying leaves the selector open. ClickedClose hides the selector and
 * runs the callback at most once.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.User;
using Engine.Dialogs;
using Engine.Display;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.PackageDeals
{
	/// <summary>
	/// Several package deals on offer at once: a button for each, which opens that deal. The
	/// callback is called when the selector is closed.
	/// </summary>
	public class PackageDealSelectorDialog : Dialog
	{
		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);
		private List<DrawableButton> dealButtons = new List<DrawableButton>();

		private StackDisplayNotificationBase groupNotification;
		private Action callbackFunction;

		public PackageDealSelectorDialog(Drawable parentClip) : base(parentClip)
		{
			name = "PackageDealSelectorDialog";
			// Only the width is fixed here; the height is set by each Show from the number of
			// deals.
			DialogWidth = 460;

			background.NineRect = Drawable.DefaultNineRect;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.TextAreaWidth = DialogWidth;
			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("package_deal_selector_dialog_title"), "Grobold36", "center", 1f);
			titleText.Y = 20;
			addChild(titleText);

			closeButton.X = DialogWidth - closeButton.Width - 10;
			closeButton.Y = 10;
			closeButton.OnClick = ClickedClose;
			addChild(closeButton);
		}

		public void Show(UserPackageDealsHandler handler, StackDisplayNotificationBase groupNotification, List<UserPackageDealsHandler.PackageDealDetails> details, Action callbackFunction)
		{
			this.groupNotification = groupNotification;
			this.callbackFunction = callbackFunction;

			// Buttons from an earlier Show are removed before the new ones are added.
			foreach (DrawableButton button in dealButtons)
			{
				button.RemoveFromParent();
			}
			dealButtons.Clear();

			float y = 80;
			foreach (UserPackageDealsHandler.PackageDealDetails deal in details)
			{
				DrawableButton button = new DrawableButton("UIPhone_GenericBlueButton", string.Empty);
				button.MatchTextSize = false;
				button.SetWidth(DialogWidth - 80);
				button.SetButtonText(deal.TitleText, "Grobold20", "left", 1f);
				// Copied into a local so each button's handler keeps its own deal.
				UserPackageDealsHandler.PackageDealDetails chosen = deal;
				button.OnClick = () => DealClicked(chosen);
				button.X = 40;
				button.Y = y;
				addChild(button);
				dealButtons.Add(button);
				// y grows by each button's height plus 10. For example, two buttons 60 tall take y
				// from 80 to 150 to 220, which makes the dialog 240 tall.
				y += button.Height + 10;
			}

			// With no deals, y stays at 80 and the dialog is 100 tall.
			DialogHeight = (int)y + 20;
			background.Width = DialogWidth;
			background.Height = DialogHeight;

			ShowDialog();
		}

		private void DealClicked(UserPackageDealsHandler.PackageDealDetails deal)
		{
			GameDialogs.Instance.ShowPackageDealsDialog(deal, groupNotification, DealAnswered);
		}

		private void DealAnswered(bool bought)
		{
			// A false answer means the deal dialog was closed without buying, so the selector
			// stays open for another choice.
			if (bought)
			{
				ClickedClose();
			}
		}

		private void ClickedClose()
		{
			Hide();
			if (callbackFunction != null)
			{
				// Cleared before it runs, so the callback fires only once even if the selector is
				// closed again.
				Action callback = callbackFunction;
				callbackFunction = null;
				callback();
			}
		}
	}
}
