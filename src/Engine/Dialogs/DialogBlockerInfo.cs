/*
 * Holds the colour a dialog's blocker is drawn with, half-transparent black by default. Equals
 * compares all four channels exactly, so dialogs with matching colours share one blocker.
 */
using UnityEngine;

namespace Engine.Dialogs
{
  public class DialogBlockerInfo
  {
    public Color BlockerColor = new Color( 0, 0, 0, 0.5f );

    public DialogBlockerInfo()
    {
    }

    public bool Equals(DialogBlockerInfo other)
    {
      return other.BlockerColor.a == this.BlockerColor.a
            && other.BlockerColor.r == this.BlockerColor.r
            && other.BlockerColor.g == this.BlockerColor.g
            && other.BlockerColor.b == this.BlockerColor.b;
    }
  }
}
