/*
 * Builds a news entry from a string-keyed dictionary, setting each field only when its key is
 * present, so missing keys keep their empty, zero or false defaults. The dictionary constructor
 * calls ReadData unless the dictionary is null. Each button dictionary becomes a ButtonDetails
 * value, and the picture name is turned into a full address under the game's web root.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CrusadersGame;
using Engine.Core;
using Engine.Utilities;

namespace CrusadersGame.Defs
{
  public class NewsDef : Engine.Data.DataDef
  {
    public struct ButtonDetails
    {
      public string Text;
      public string Action;

      public ButtonDetails(Dictionary<string, object> details)
      {
        // A missing "text" or "action" key gives an empty string instead of a SafeRead call.
        Text = details.ContainsKey("text") ? SafeRead.GetString(details, "text") : string.Empty;
        Action = details.ContainsKey("action") ? SafeRead.GetString(details, "action") : string.Empty;
      }
    };

    public bool IsSticky;
    public string Version = String.Empty;
    public int Timestamp;
    public string Title = String.Empty;
    public string Content = String.Empty;
    public string PictureURL = String.Empty;
    public List<int> Networks = new List<int>();
    public string StartDate = String.Empty;
    public string EndDate = String.Empty;
    public List<ButtonDetails> Buttons = new List<ButtonDetails>();
    
    public NewsDef() : base(null)
    {
    }

    public NewsDef(Dictionary<string, object> data) : base(null)
    {
      if (data != null)
        ReadData(data);
    }

    public override void ReadData(Dictionary<string, object> data)
    {
      if (data.ContainsKey("id"))
        ID = SafeRead.Int(data, "id");
      // "news_id" is read after "id", so it wins when both keys are present.
      if (data.ContainsKey("news_id"))
        ID = SafeRead.Int(data, "news_id");
      if (data.ContainsKey("version"))
        Version = SafeRead.GetString(data, "version");
      if (data.ContainsKey("title"))
        Title = SafeRead.GetString(data, "title");
      if (data.ContainsKey("content"))
        Content = SafeRead.GetString(data, "content");
      // The "date" key fills StartDate. ReadData leaves EndDate and Networks at their defaults.
      if (data.ContainsKey("date"))
        StartDate = SafeRead.GetString(data, "date");
      if (data.ContainsKey("timestamp"))
        Timestamp = SafeRead.Int(data, "timestamp");
      // Only the integer 1 counts as sticky. Any other value sets false.
      if (data.ContainsKey("is_sticky"))
        IsSticky = (SafeRead.Int(data, "is_sticky") == 1);
      if (data.ContainsKey("buttons"))
      {
        List<Dictionary<string, object>> list = SafeRead.ListDictStrObj(data, "buttons");
        for (int i = 0; i < list.Count; ++i)
        {
          // Buttons are appended, so a second ReadData on the same instance adds to the existing
          // list.
          Buttons.Add(new ButtonDetails(list[i]));
        }
      }
      if (data.ContainsKey("picture"))
      {
        PictureURL = SafeRead.GetString(data, "picture");        
        // For example, picture "a.png" becomes WebRoot followed by "images/news_images/a.png".
        PictureURL = GameSettings.WebRoot + "images/news_images/" + PictureURL;
      }
    }
  }
}
