using System;
using System.Collections.Generic;
using Engine.Display;
using Engine.Core;
using UnityEngine;

namespace Engine.Dialogs
{
  public class DialogLayer : Drawable
  {
    public delegate void DialogLayerCallback();

    protected int activeBlockers;
    protected List<DialogBlocker> blockers = new List<DialogBlocker>();
    private DialogLayerCallback updateCallback = null;

    public DialogLayer( string name )
    {
      this.name = name;
    }

    #region Properties

    public int ActiveBlockers
    {
      get { return activeBlockers; }
    }

    #endregion

    #region Methods

    public void ResolutionChanged(int width, int height)
    {
      for (int i = 0; i < blockers.Count; i++)
      {
        blockers[i].Draw(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
      }
    }

    /// <summary>
    /// Adding a blocker does not trigger a rebuild, since UpdateBlockers adds blockers itself and
    /// would otherwise recurse.
    /// </summary>
    public override void addChild( Drawable child )
    {
      base.addChild( child );

      // Update the blockers
      if ( (child is DialogBlocker) == false )
        UpdateBlockers();
    }

    public override void addChildAt( Drawable child, int index )
    {
      base.addChildAt( child, index );

      // Update the blockers
      if ( (child is DialogBlocker) == false )
        UpdateBlockers();
    }

    public override void removeChild( Drawable child )
    {
      base.removeChild( child );

      // Update the blockers
      if ( (child is DialogBlocker) == false )
        UpdateBlockers();
    }

    public override void removeChildAt( int index )
    {
      Drawable child = getChildAt( index );
      base.removeChildAt( index );

      // Update the blockers
      if ( ( child is DialogBlocker ) == false )
        UpdateBlockers();
    }

    public Dialog GetTopDialog()
    {
      for ( int i = NumChildren - 1; i >= 0; i-- )
      {
        Drawable child = getChildAt( i );
        Dialog dialog = child is Dialog ? (Dialog)child : null;

        if ( dialog != null )
          return dialog;
      }
      return null;
    }

    /// <summary>
    /// Walks the dialogs from the top down, gives each its own blocker directly behind it, then
    /// removes the blockers left unused. Used flags are always false again when it returns.
    /// </summary>
    public void UpdateBlockers()
    {
      // Save the number of blockers we had
      int lastUsedBlockers = blockers.Count;

      // The dialogs that always stay at the bottom
      List<Drawable> drawablesOnTop = new List<Drawable>();

      // Go through the children from top to bottom
      for ( int i = NumChildren - 1; i >= 0; i-- )
      {
        // Get the child at the index
        Drawable child = getChildAt( i );
        Dialog dialog = child is Dialog ? (Dialog)child : null;

        // If we are dealing with a dialog
        if ( dialog != null && !dialog.AlwaysOnBottom && dialog.BlockerInfo != null )
        {
          // Get the properties
          DialogBlockerInfo newBlocker = dialog.BlockerInfo;

          // Search the list to see if we have a blocker that matches the dialog
          bool exists = false;
          for ( int j = 0; j < blockers.Count; j++ )
          {
            // See if properties match
            if ( newBlocker.Equals( blockers[j].Info ) == true )
            {
              exists = true;

              // If it is not being used
              if ( blockers[j].Used == false )
              {
                // Move it to the right position
                int curIndex = getChildIndex( blockers[j] );

                // Figure out where to put this dialog
                if ( curIndex + 1 != i )
                {
                  // When the blocker sits below i, removing it shifts the dialog down one place,
                  // so it goes to i - 1 to stay right behind the dialog.
                  addChildAt( blockers[j], curIndex >= i ? i : ( i - 1 ) );
                }

                // Set to used
                blockers[j].Used = true;
              }

              // Break from the loop
              break;
            }
          }

          // If we did not exist, add a new one
          if ( !exists )
          {
            // Create a new blocker and put it right in front of the dialog
            DialogBlocker blocker = new DialogBlocker();
            blocker.Info = new DialogBlockerInfo();

            // Fill it with the data
            if ( newBlocker != null )
              blocker.Info.BlockerColor = newBlocker.BlockerColor;

            // Draw it
            blocker.DrawFullScreen();

            // Add to the display list
            addChildAt( blocker, i );

            // Set to used
            blocker.Used = true;

            // Add to our list
            blockers.Add( blocker );
          }
        }
        else if (dialog != null && dialog.AlwaysOnBottom == true)
        {
          // Moved to the bottom after the loop
          drawablesOnTop.Add(dialog);
        }
      }

      // Put the always-on-bottom dialogs at the bottom
      for (int i = 0; i < drawablesOnTop.Count; i++)
      {
        // Each one goes to index 0, so the last of them collected, the lowest, ends up at the very
        // bottom.
        this.setChildIndex(drawablesOnTop[i], 0);
      }

      // Remove any unused blockers
      int removed = 0;
      activeBlockers = 0;
      for ( int i = 0; i < blockers.Count; i++ )
      {
        if ( blockers[i].Used == false )
        {
          // Remove it from the display list
          removeChild( blockers[i] );

          // Set to not used (just in case this blocker is reused. It probably wont be, but who knows.)
          blockers[i].Used = false;

          // Remove from the list
          blockers.Remove( blockers[i] );

          // Ok now move back one.
          i--;

          removed++;
        }
        else
        {
          activeBlockers++;

          // Make sure the used property is false
          blockers[i].Used = false;
        }
      }
    }

    #endregion
  }
}
