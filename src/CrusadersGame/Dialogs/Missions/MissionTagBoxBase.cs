using CrusadersGame.Defs;
using Engine.Display;
using UnityEngine;

namespace CrusadersGame.Dialogs.Missions
{
    /// <summary>
    /// A tag a mission asks for: the tag's icon and name, with a check mark once a hero with the
    /// tag is assigned.
    /// </summary>
    public class MissionTagBoxBase : Drawable
    {
        public static readonly int BoxSize = 50;

        protected UniformScaledGraphic icon = new UniformScaledGraphic(BoxSize, BoxSize);
        protected Drawable nameText = new Drawable();
        protected Drawable checkmark = new Drawable("UI_Checkmark");
        private string tag;
        private bool isChecked;

        public MissionTagBoxBase()
        {
            addChild(icon);
            nameText.TextAreaWidth = BoxSize + 20;
            nameText.X = -10;
            nameText.Y = BoxSize;
            addChild(nameText);
            checkmark.X = BoxSize / 2;
            checkmark.Y = BoxSize / 2;
        }

        public string Tag
        {
            get { return tag; }
        }

        public bool Checked
        {
            get { return isChecked; }
        }

        /// <summary>
        /// displayName, when given, is shown in place of the tag's own name.
        /// </summary>
        public void InitTag(string tag, string displayName)
        {
            this.tag = tag;
            MissionTagDef tagDef = CrusadersGameDataSet.Instance.MissionTagDefinesByTag.ContainsKey(tag) ? CrusadersGameDataSet.Instance.MissionTagDefinesByTag[tag] : null;

            if (tagDef != null)
            {
                icon.SetGraphicByID(tagDef.GraphicID);
            }
            else
            {
                icon.Clear();
            }
            nameText.SetText(displayName ?? (tagDef != null ? tagDef.Name : tag), "Grobold14", "center", 1f);
        }

        public void ShowCheckmark(bool show)
        {
            isChecked = show;
            if (show)
            {
                addChild(checkmark);
            }
            else
            {
                checkmark.RemoveFromParent();
            }
        }
    }
}
