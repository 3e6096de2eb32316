/*
 * A full-screen coloured rectangle placed behind a dialog to dim what lies beneath. Draw sets the
 * size and Alpha from Info's colour, so Info must be set before drawing.
 */
using Engine.Display;
using Engine.Core;
using UnityEngine;

namespace Engine.Dialogs
{
  public class DialogBlocker : Drawable
  {
    public DialogBlockerInfo Info;
    public bool Used;

    public DialogBlocker()
    {
      name = "DialogBlocker";
    }

    public void DrawFullScreen()
    {
      Draw( GameSettings.ScreenWidth, GameSettings.ScreenHeight );
    }

    public void Draw(int w, int h)
    {
      this.Alpha = Info.BlockerColor.a;
      this.sprite.SetAsBox(w, h, Info.BlockerColor, Info.BlockerColor);
    }
  }
}
