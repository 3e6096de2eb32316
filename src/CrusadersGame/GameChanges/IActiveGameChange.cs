namespace CrusadersGame.GameChanges {
    using CrusadersGame.GameScreen;

    /// <summary>
    /// A game change that puts something into the running game (effects, timers, listeners) and
    /// takes it out again.
    /// </summary>
    public interface IActiveGameChange {
        void ApplyEffects(CrusadersGameController controller);

        void RemoveEffects();
    }

    /// <summary>
    /// A game change that follows area changes itself. Other changes are simply taken out and put
    /// in again when the area changes.
    /// </summary>
    public interface IManualActiveGameChange : IActiveGameChange {
        void HandleAreaChanged(int areaLevel);
    }

    /// <summary>
    /// Starts active game changes and passes area changes on to them.
    /// </summary>
    public static class IActiveGameChangeHelpers {
        /// <summary>
        /// Changes that follow the area are set up for the current area straight away.
        /// </summary>
        public static void InitializeEffects(IActiveGameChange change, CrusadersGameController controller) {
            change.ApplyEffects(controller);

            IManualActiveGameChange manualChange = change as IManualActiveGameChange;
            if (manualChange != null) {
                manualChange.HandleAreaChanged(controller.ActiveCampaignData.CurrentAreaLevel);
            }
        }

        public static void AreaChanged(IActiveGameChange change, int areaLevel, CrusadersGameController controller) {
            IManualActiveGameChange manualChange = change as IManualActiveGameChange;
            if (manualChange != null) {
                manualChange.HandleAreaChanged(areaLevel);
            } else {
                change.RemoveEffects();
                change.ApplyEffects(controller);
            }
        }
    }
}
