/*
 * Lists the heroes sent on a finished mission: each one's portrait with the name under it, injured
 * heroes in red with an extra line, and a message below. Init can be called again on the same
 * panel. It first takes down and forgets the previous portraits and names, then builds new ones,
 * so only the latest result shows.
 */
using System.Collections.Generic;
using CrusadersGame.GameScreen;
using Engine.Display;
using UnityEngine;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.Missions
{
    /// <summary>
    /// Under a completed mission: the heroes who went, those injured marked in red, and a line
    /// about what they gained (such as enchantment points).
    /// </summary>
    public class CompleteMissionResultPanel : Drawable
    {
        public static readonly int PortraitSize = 70;
        public static readonly int Spacing = 10;

        private List<UniformScaledGraphic> portraits = new List<UniformScaledGraphic>();
        private List<Drawable> names = new List<Drawable>();
        private Drawable messageText = new Drawable();

        public CompleteMissionResultPanel()
        {
            addChild(messageText);
        }

        public void Init(CrusadersGameController controller, List<int> heroIds, List<int> injuredHeroIds, string message)
        {
            foreach (UniformScaledGraphic portrait in portraits)
            {
                portrait.RemoveFromParent();
            }
            foreach (Drawable nameText in names)
            {
                nameText.RemoveFromParent();
            }
            portraits.Clear();
            names.Clear();

            // An id with no matching hero is skipped. Positions come from portraits.Count rather
            // than i, so no gap is left; with three ids and the second unknown, the two portraits
            // sit at x 0 and 80.
            for (int i = 0; i < heroIds.Count; i++)
            {
                Hero hero = controller.ActiveCampaignData.HeroHandler.GetHeroByID(heroIds[i]);
                if (hero == null)
                {
                    continue;
                }
                // A null injured list means no hero is marked injured.
                bool injured = injuredHeroIds != null && injuredHeroIds.Contains(heroIds[i]);

                UniformScaledGraphic portrait = new UniformScaledGraphic(PortraitSize, PortraitSize);
                portrait.SetGraphicByID(hero.Def.PortraitGraphic);
                portrait.X = portraits.Count * (PortraitSize + Spacing);
                portraits.Add(portrait);
                addChild(portrait);

                Drawable nameText = new Drawable();
                // The name is 80 wide, 10 more than the portrait, and shifted left by 5 below, so
                // it is centred under the portrait.
                nameText.TextAreaWidth = PortraitSize + Spacing;
                nameText.Tint = injured ? Color.red : Color.white;
                nameText.SetText(injured ? hero.Def.Name + "\n" + CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_result_injured") : hero.Def.Name, "Grobold14", "center", 1f);
                nameText.X = portrait.X - Spacing / 2;
                nameText.Y = PortraitSize + 2;
                names.Add(nameText);
                addChild(nameText);
            }

            // A null message shows as empty text, placed under the portraits and their names.
            messageText.SetText(message ?? string.Empty, "Grobold18", "left", 1f);
            messageText.Y = PortraitSize + 40;
        }
    }
}
