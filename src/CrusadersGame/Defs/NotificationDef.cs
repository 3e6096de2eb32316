/*
 * Holds a notification's name, icon graphic ID and description. DismissOnAreaChange starts false,
 * and HideAfterSeconds defaults to 15 unless it is set later.
 */
using Engine.Core;
using Engine.Data;
using Engine.Utilities;
using CrusadersGame;

namespace CrusadersGame.Defs
{
  public class NotificationDef
  {
    public string Name;
    public int Graphic;
    public string Description;
    public bool DismissOnAreaChange;
    public int HideAfterSeconds = 15;

    public NotificationDef (string name, int iconID, string desc)
    {
      Name = name;
      Graphic = iconID;
      Description = desc;
    }
  }
}
