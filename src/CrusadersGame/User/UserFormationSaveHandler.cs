/*
 * Converts formation saves between the user data dictionary and per-campaign lists of
 * FormationSaveDef. ReadData fills the table from the "formation_saves" entry, AddSaveData writes
 * it back in the same campaign-to-list shape, and SaveFinished clears the change flag that
 * AddSaveData checks.
 */
using Engine.Utilities;
using System.Collections.Generic;

using CrusadersGame.Defs;

namespace CrusadersGame.User {
    using CampaignSaveTable = Dictionary<string, List<FormationSaveDef>>;

    public class UserFormationSaveHandler : UserDataHandler {
        private CampaignSaveTable formationSavesByCampaignId = new CampaignSaveTable();
        /// <summary>
        /// Together with includeAllData, decides whether AddSaveData writes anything; SaveFinished
        /// resets it to false.
        /// </summary>
        private bool dataChanged = false;

        public UserFormationSaveHandler(UserData parentUser) : base(parentUser) { }
        
        public override void ReadData(Dictionary<string, object> data) {
            // Without this key the table is left as it was; with it, each campaign id in the data
            // replaces its list, while campaigns absent from the data keep their old lists.
            if (data.ContainsKey("formation_saves")) {
                var dict = SafeRead.DictStrObj(data, "formation_saves");
                foreach (var campaign_id in dict.Keys) {
                    var list_info = SafeRead.ListDictStrObj(dict, campaign_id);
                    var FormationList = new List<FormationSaveDef>();
                    foreach (var inner_dict in list_info) {
                        var formationSave = new FormationSaveDef(inner_dict);
                        FormationList.Add(formationSave);
                    }
                    formationSavesByCampaignId[campaign_id] = FormationList;
                }
            }
        }

        public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData = false) {
            // When skipped, allData gets no "formation_saves" key at all.
            if (!includeAllData && !dataChanged) {
                return;
            }
            var campaignTableList_Object = new Dictionary<string, object>();
            foreach (var campaign_id in formationSavesByCampaignId.Keys) {
                List<FormationSaveDef> list = formationSavesByCampaignId[campaign_id];
                var targetsList_Object = new List<Dictionary<string, object>>();
                for (int i = 0; i < list.Count; i++) {
                    var savedFormationList_Object = list[i].GetSaveObject();
                    targetsList_Object.Add(savedFormationList_Object);
                }
                campaignTableList_Object[campaign_id] = targetsList_Object;
            }

            // Dictionary.Add throws if allData already holds "formation_saves", so this must run
            // once per save dictionary.
            allData.Add("formation_saves", campaignTableList_Object);
        }

        public override void SaveFinished(Dictionary<string, object> details) {
            dataChanged = false;
        }
    }


}
