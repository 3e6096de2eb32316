/*
 * Shows a small download panel at the bottom of the screen for one WebRequest. It fades in on Show
 * and fades out once the request reports done. Show resets the per-download state, trims the shown
 * file name and registers the dialog with DialogManager so Update gets called. Update checks the
 * request's WWW for completion and redraws the bar and percentage only when the rounded-up percent
 * changes. Hide starts the fade-out tween, and that tween's finish handler hides the dialog for
 * real through the base Hide.
 */
using System;
using Engine.Core;
using Engine.Network;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace Engine.Dialogs
{
	public class DownloadingBoxSubtle : Dialog
	{
		/// <summary>
		/// Set by Show. Update and DrawProgressBar dereference it, so Show must run before the
		/// dialog receives Update calls.
		/// </summary>
		Engine.Network.WebRequest currentRequest;
		
		Drawable background = new Drawable ("GameList_PopUpBg");
		Drawable text = new Drawable();
		Drawable nametext = new Drawable();
	
		int boxWidth = 300;
		int boxHeight = 80;
		string loadingName = string.Empty;
		SimpleTween fadeTween = new SimpleTween();

		Drawable progressBarBG;
		Drawable progressBar;
		/// <summary>
		/// Stops Update from calling Hide again on later frames, since the WWW stays done after it
		/// finishes.
		/// </summary>
		bool isDone = false;
	
		public DownloadingBoxSubtle(Drawable parentClip) : base(parentClip)
		{
			PlayDialogSounds = false;
			BlockerInfo = null;
			DialogWidth = boxWidth;
			DialogHeight = boxHeight;
			name = "DownloadingBoxSubtle";
			background.NineRect = new Rect(.3f, .3f, .7f, .7f);
			background.Width = boxWidth;
			background.Height = boxHeight;
			addChild (background);
			addChild(text);
			addChild (nametext);
		}
	
		public void Show(string name, WebRequest request)
		{
			isDone = false;
			currentRequest = request;
			// Sits the box flush with the bottom edge: with a 768-high screen, Y = 768 - 80 = 688.
			Y = GameSettings.ScreenHeight - boxHeight;
			background.Alpha = 1;
			addChild (text);
			Active = true;
			parentClip.addChild (this);
			
			//remove the directory in the front
			string[] splitIt = name.Split(new Char[] {'/'});
			string newName = splitIt[splitIt.Length - 1];
			loadingName = newName;
			// Only the displayed label is cut to 40 characters. loadingName keeps the full segment
			// for the game-object name and the log.
			if(newName.Length > 40)
			{
				newName = newName.Substring(0,40);	
			}
			nametext.SetText("Downloading: " + newName, "Grobold12");
			nametext.X = (boxWidth - nametext.TextWidth)/2;
			nametext.Y = 15;
			FadeIn();
			SetGameObjectName("Loader:" + loadingName);
			// -1 can never equal a computed percent (0 or more), so the first Update always draws
			// the bar.
			currentProgress = -1;
			DialogManager.Instance.AddDialogToUpdate(this);
		}
	
		public void FadeIn()
		{
			parentClip.addChild(this);
			Alpha = 0;
			// Stopping the tween and clearing OnFinish prevents a pending fade-out from hiding the
			// box right after it is shown again.
			fadeTween.Stop();
			fadeTween.OnFinish = null;
			fadeTween.Init((alpha) => { this.Alpha = alpha; }, SimpleTween.QuadEaseIn, 0, 1, .3f);
		}

		
		public void FadeOut()
		{
			fadeTween.Stop();
			// Only the fade-out carries a finish handler, so the real hide happens once the alpha
			// reaches 0.
			fadeTween.OnFinish = FadeFinished;
			fadeTween.Init((alpha) => { this.Alpha = alpha; }, SimpleTween.QuadEaseOut, 1, 0, .3f);
		}
		
		/// <summary>
		/// The instant flag is ignored; hiding always goes through the 0.3 s fade.
		/// </summary>
		public override void Hide (bool instant = false)
		{
			FadeOut();
		}


		void FadeFinished()
		{
			Debug.Log("Finished Loading:" + loadingName);
			SetGameObjectName("Loader Finished:" + loadingName);
			// Hidden instantly here because the fade has already run.
			base.Hide(true);
		}
	
		/// <summary>
		/// Last percent drawn. DrawProgressBar runs only when this changes.
		/// </summary>
		int currentProgress = -1;
		public void DrawProgressBar()
		{
			int progressWidth = 160;
			int progressHeight = 24;
			int pad = 1;

			// Bar drawables are created once on first draw and reused afterwards; only their box
			// sprites are rebuilt.
			if(progressBarBG == null)
			{
				progressBarBG = new Drawable();
				addChild(progressBarBG);
			}
			progressBarBG.GetSprite().SetAsBox(progressWidth, progressHeight, null, false, new Rect(), new Color(0,0,0, 127), new Color(0,0,0, 127), true);

			if(progressBar == null)
			{
				progressBar = new Drawable();
				addChild(progressBar);
			}
			// Fill width is progress times the inner width of 158 (160 minus 1 px padding each
			// side). For example, 0.5 gives 79.
			int newProgressWidth = (int)(currentRequest.GetWWW().progress * (progressWidth - pad*2));
			progressBar.GetSprite().SetAsBox(newProgressWidth, progressHeight - pad*2 , null, false, new Rect(), new Color(0,255,0, 127), new Color(0,255,0, 127), true);
			// Centres the 160-wide bar in the 300-wide box at X 70, with its top at 80 - 48 = 32.
			progressBarBG.X = (boxWidth - progressWidth)/2;
			progressBarBG.Y = boxHeight -  progressHeight*2;
			progressBar.X = progressBarBG.X + pad ;
			progressBar.Y = progressBarBG.Y + pad;

			text.SetText(Math.Ceiling(currentRequest.GetWWW().progress * 100) + "%", "Grobold14");
			text.X = progressBarBG.X + (progressWidth - text.TextWidth)/2;
			text.Y = progressBarBG.Y + (progressBarBG.Height - text.TextHeight)/2;

			// Moves the percentage text to the top of the child order so the bars, added after it,
			// don't cover it.
			setChildIndex(text, this.NumChildren - 1);
		}

		public override void Update (float timeElapsed)
		{
			base.Update (timeElapsed);

			if(!isDone && currentRequest.GetWWW().isDone)
			{
				isDone = true;
				Hide(false);
			}

			// Rounded up, so 0.501 shows 51% and any progress above zero shows at least 1%.
			int progressPercent = (int)Math.Ceiling(currentRequest.GetWWW().progress * 100);
			if(currentProgress != progressPercent)
			{
				currentProgress = progressPercent;
				DrawProgressBar();
			}
		}
	}
}
