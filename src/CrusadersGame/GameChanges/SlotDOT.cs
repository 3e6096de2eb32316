/*
 * Hands each chosen formation slot to a SlotDOTHandler carrying the damage-per-second fraction and
 * the can-kill flag, and registers each handler with the formation's timed actions. ApplyEffects
 * builds one handler per slot ID, using every slot of the formation definition when none were
 * configured. RemoveEffects marks them inactive and forgets them.
 */
using Engine.Core;
using Engine.Display;
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Utilities;

using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen;

using CrusadersGame.Defs;
using CrusadersGame.Effects;

using UnityEngine;

namespace CrusadersGame.GameChanges {
    public class SlotDOT: IActiveGameChange {

        public double PercentDamagePerSecond;
        public List<int> SlotIDs;
        public bool CanKill;


        private List<SlotDOTHandler> dots = new List<SlotDOTHandler>();

        public SlotDOT(Dictionary<string, object> details) {
            // Config percent becomes a fraction: 5 becomes 0.05.
            PercentDamagePerSecond = SafeRead.Double(details, "percent_damage_per_second") / 100;

            if (details.ContainsKey("slot_ids")) {
                SlotIDs = SafeRead.ListInt(details, "slot_ids", null, true);
            }

            if (details.ContainsKey("can_kill")) {
                CanKill = SafeRead.Bool(details, "can_kill");
            }
        }

        public void ApplyEffects(CrusadersGameController controller) {
            // With no "slot_ids", all slot IDs of the formation definition are filled in on the
            // first apply and kept afterwards.
            if (SlotIDs == null) {
                SlotIDs = controller.ActiveCampaignData.GetFormationDef().Slots.Select(
                    (FormationSlotDef slotDef) => slotDef.ID).ToList();
            }

            foreach (int slotID in SlotIDs) {
                // The slot ID is used directly as an index into Formation.Slots.
                SlotDOTHandler newDot = new SlotDOTHandler(CanKill, PercentDamagePerSecond, controller.Formation.Slots[slotID], null);
                controller.Formation.TimedActions.AddAction(1, newDot);
                dots.Add(newDot);
            }
        }

        public void RemoveEffects() {
            foreach (SlotDOTHandler curDot in dots) {
                // Handlers are marked inactive rather than removed from TimedActions.
                curDot.Active = false;
            }

            dots.Clear();
        }
    }
}
