using CrusadersGame.GameScreen;

namespace CrusadersGame.Dialogs.Missions
{
    /// <summary>
    /// The hero slot of the large mission details panel.
    /// </summary>
    public class MissionHeroSlotLarge : MissionHeroSlot
    {
        public MissionHeroSlotLarge(CrusadersGameController controller, MissionDetailsPanel panel) : base(controller, panel)
        {
        }
    }
}
