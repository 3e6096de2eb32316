/*
 * Builds one icon for each property a mission has, in the order high level, dangerous, gear check,
 * each with a tooltip for its description. The icons are placed to the left of the display's
 * origin, so a parent can position the row by its right end. Init can be called again: it clears
 * the previous icons before adding new ones.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using Engine.Display;

namespace CrusadersGame.Dialogs.Missions
{
    /// <summary>
    /// Icons for a mission's properties (high level, dangerous, gear check) in a row that ends at
    /// the display's origin, each showing the property's description on hover.
    /// </summary>
    public class MissionPropertyTagDisplay : Drawable
    {
        public static readonly int IconSize = 32;
        public static readonly int Spacing = 5;

        private List<UniformScaledGraphic> icons = new List<UniformScaledGraphic>();
        private float scale = 1;

        public void Init(MissionDef def, float scale)
        {
            Clear();
            this.scale = scale;

            List<string> properties = new List<string>();
            if (def.HighLevel)
            {
                properties.Add("high_level");
            }
            if (def.Dangerous)
            {
                properties.Add("dangerous");
            }
            if (def.GearCheck)
            {
                properties.Add("gear_check");
            }

            foreach (string property in properties)
            {
                // The icon size scales; the spacing between icons does not.
                int size = (int)(IconSize * scale);
                UniformScaledGraphic icon = new UniformScaledGraphic(size, size);
                icon.SetGraphicByID(MissionDef.DEFAULT_PROPERTY_GRAPHICS[property]);
                string description = CrusadersGameDataSet.Instance.GetTextDefineByKey(MissionDef.DEFAULT_PROPERTY_STRING_KEYS[property]);
                // Each handler holds its own description. The tooltip appears at the icon's screen
                // position.
                icon.Events.MouseEnter += d => Dialogs.GameDialogs.Instance.ShowColoredToolTip(MakeToolTip(description), d.ScreenX, d.ScreenY);
                icon.Events.MouseExit += d => Dialogs.GameDialogs.Instance.HideColoredToolTip();
                icons.Add(icon);
                addChild(icon);
            }
            Layout();
        }

        private GameScreen.UIComponents.ToolTipData MakeToolTip(string description)
        {
            GameScreen.UIComponents.ToolTipData data = new GameScreen.UIComponents.ToolTipData(null);
            data.BuildFromDescription(description);
            return data;
        }

        public void Clear()
        {
            foreach (UniformScaledGraphic icon in icons)
            {
                icon.RemoveFromParent();
            }
            icons.Clear();
        }

        public void Layout()
        {
            float size = IconSize * scale;
            for (int i = 0; i < icons.Count; i++)
            {
                // Counts back from the origin. With two icons at scale 1, each step is 32 + 5 =
                // 37, so the icons sit at -74 and -37, and the last one ends 5 short of the
                // origin.
                icons[i].X = -(icons.Count - i) * (size + Spacing);
                icons[i].Y = 0;
            }
        }
    }
}
