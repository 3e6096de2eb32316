/*
 * Base dialog: a Drawable attached to a parent clip. ShowDialog adds it to the parent, marks it
 * Active, starts the transition in through dt (a slide by default) and registers it with
 * DialogManager for updates. FinishSlide runs when that transition ends; it resets the scale and,
 * if ClickBackgroundToClose is on, puts a transparent full-screen click region behind the content.
 * Hide removes that region and runs the transition out, or finishes at once. FinishHide then
 * detaches the dialog from its parent and from EnterFrameManager. Repeated Hide calls do nothing
 * until FinishHide clears hiding.
 */
namespace Engine.Dialogs
{
  using System;
  using Engine.Display;
  using Engine.Core;
  using Engine.Utilities;

  public class Dialog : Drawable
  {
    public DialogTransitioner dt;

    /// <summary>
    /// Resting y that the shake offsets from, since ShakeUpdate sets y to dialogY plus the offset;
    /// if left at 0, a shake moves the dialog to near y 0.
    /// </summary>
    protected float dialogY;

    protected SimpleTween shakeTween = new SimpleTween();

    public bool AlwaysOnBottom;

    protected Drawable parentClip;
    public bool Active;
    public int DialogWidth;
    public int DialogHeight;
    private Drawable hideClickRegion;
    /// <summary>
    /// Also decides whether the back button closes the dialog or prompts to close the game.
    /// </summary>
    protected bool clickBackgroundToClose = false;

    protected System.Action OnClickedBackgroundToHide;

    public bool PlayDialogSounds = true;

    public bool hiding;

    public DialogBlockerInfo BlockerInfo = new DialogBlockerInfo();

    public Dialog(Drawable parentClip)
    {
      this.dt = new DialogTransitionerSlide(this);
      this.parentClip = parentClip;
    }

    public bool ClickBackgroundToClose
    {
      get { return clickBackgroundToClose; }
      set
      {
        if (this.clickBackgroundToClose != value)
        {
          this.clickBackgroundToClose = value;

          if (this.clickBackgroundToClose)
          {
            if (hideClickRegion == null)
            {
              hideClickRegion = new Drawable();
            }

            // The guard above means the handler is attached only on a change from false to true,
            // so it is never subscribed twice; the region is created once and reused.
            this.hideClickRegion.Events.MouseClick += HideClickRegionClicked;
          }
          else
          {
            if (this.hideClickRegion != null)
            {
              this.hideClickRegion.Events.MouseClick -= HideClickRegionClicked;
            }
          }
        }
      }
    }

    /// <summary>
    /// Only the four listed names play a sound; any other name does nothing.
    /// </summary>
    public void PlaySound(string name, float vol = 1)
    {
      int soundId = -1;

      switch (name)
      {
        case "MouseOver":
          soundId = 15;
          break;
        case "MouseOut":
          soundId = 14;
          break;
        case "MouseClick":
          soundId = 11;
          break;
        case "Purchase":
          soundId = 3;
          break;
      }

      if (soundId != -1)
      {
        Engine.Utilities.SoundPlayer.Instance.PlaySound(soundId, vol, true);
      }
    }

    /// <summary>
    /// Runs the optional OnClickedBackgroundToHide before starting the hide.
    /// </summary>
    void HideClickRegionClicked(Drawable e)
    {
      if(OnClickedBackgroundToHide != null)
      {
        OnClickedBackgroundToHide();
      }

      Hide();
    }

    public Drawable ParentClip
    {
      get
      { return parentClip; }
    }

    public virtual void Hide(bool instant = false)
    {
      if ( hiding )
        return;

      if (hideClickRegion != null)
      {
        // Removed first, so the background cannot be clicked again during the transition out.
        removeChild(hideClickRegion);
      }

      hiding = true;

      if (instant)
      {
        FinishHide();
      }
      else
      {
        this.dt.TransitionOut(FinishHide);
      }

      if (PlayDialogSounds)
      {
        Engine.Utilities.SoundPlayer.Instance.PlaySound(65, 0.5f, true);
      }
    }

    public virtual void FinishHide()
    {
      EnterFrameManager.Instance.Remove(this);
      this.parentClip.removeChild(this);
      this.Active = false;
      hiding = false;
    }

    public virtual void FinishSlide()
    {
      this.ScaleX = 1;
      this.ScaleY = 1;

      if (this.ClickBackgroundToClose)
      {
        addChildAt(hideClickRegion, 0);
        // The box is screen-sized and offset by minus the dialog's X and Y, so as a child it
        // covers the screen from the origin wherever the dialog sits; Alpha 0 makes it invisible.
        hideClickRegion.GetSprite().SetAsBox(GameSettings.ScreenWidth, GameSettings.ScreenHeight,
                                             UnityEngine.Color.white, UnityEngine.Color.white);
        hideClickRegion.Alpha = 0;
        hideClickRegion.X = -this.X;
        hideClickRegion.Y = -this.Y;
      }
    }

    public virtual void Update(float timeElapsed)
    {
    }

    public virtual void ResolutionChanged(int width, int height)
    {
    }

    public virtual void ShowDialog(System.Action callback = null)
    {
      this.parentClip.addChild(this);
      this.Active = true;
      this.dt.TransitionIn(this.FinishSlide);
      DialogManager.Instance.AddDialogToUpdate(this);

      if (PlayDialogSounds)
      {
        Engine.Utilities.SoundPlayer.Instance.PlaySound(66, 0.5f, true);
      }
    }

    public virtual bool ShowInstant()
    {
      return false;
    }

    public void DoShake(float strength)
    {
      // The shake starts at offset 0, with strength as its amplitude, and lasts 0.7.
      shakeTween.Init(ShakeUpdate, ShakeTween, 0, strength, 0.7f);
    }

    /// <summary>
    /// Normalises t to 0..1 over d. The sine of 13πt gives 6.5 swings, and the amplitude c shrinks
    /// linearly to 40% by the end. Example: with strength 10, the amplitude is 7 halfway through,
    /// and the offset returns to b at t = 1 because sin(13π) is 0.
    /// </summary>
    protected float ShakeTween(float t, float b, float c, float d)
    {
      t /= d;
      return ((float)(b + System.Math.Sin(t * System.Math.PI * 13) * c * (1.0 - t * 0.6f)));
    }

    public void ShakeUpdate(float value)
    {
      this.y = dialogY + value;
    }

		public virtual void BackPressed()
		{
			// Only dialogs that close on a background click are dismissed by back; for any other
			// dialog, DialogManager is asked to prompt to close the game.
			if (this.ClickBackgroundToClose == true)
			{
				this.Hide();
			}
			else
			{
				DialogManager.Instance.PromptCloseGame();
			}
		}
  }
}
