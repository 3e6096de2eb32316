/*
 * Holds the game's definition data in one process-wide instance. ReadData takes a parsed payload
 * keyed by section name, turns each section that is present into typed defs through the inherited
 * AddRecordSet helpers, and fills the matching lists and, for some types, lookup dictionaries.
 * Once every section of the payload has been read, the defs in most collections get an
 * AllDataLoaded call, so that hook runs only after the other collections of the same call are
 * filled. The getters then search those collections by ID, key, tag or SKU, and most return null
 * on a miss. Static helpers resolve "key|fallback" strings against TranslatedStrings and build a
 * cached, level-sorted index of upgrades per hero from the singleton's upgrade list, so that index
 * should only be requested after upgrade data is loaded.
 */
using System.Collections.Generic;
using UnityEngine;
using CrusadersGame.Dialogs.Protip;
using Engine.Data;
using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.Defs {

  /// <summary>
  /// Singleton store of all definition collections; fields are public and mutable, so getters hand
  /// out the live objects rather than copies.
  /// </summary>
  public class CrusadersGameDataSet : GameDataSet
  {
      #region Singleton stuff
      /// <summary>
      /// Marked volatile so a thread reading it outside the lock in Instance sees a fully
      /// constructed object, not a partly published reference.
      /// </summary>
      static volatile CrusadersGameDataSet _instance = null;
      static object _lock = new object();

      /// <summary>
      /// Private so the only way to obtain the data set is through Instance, keeping one shared set
      /// of collections.
      /// </summary>
      CrusadersGameDataSet ()
      {
      }

      /// <summary>
      /// Lazily creates the single instance with double-checked locking: the outer null test avoids
      /// taking the lock once the instance exists.
      /// </summary>
      public static CrusadersGameDataSet Instance
      {
          get
          {
              if (_instance == null)
              {
                  lock (_lock)
                  {
                      // Checked again inside the lock because two threads can both pass the outer
                      // test; without this the second would replace the first thread's instance.
                      if (_instance == null)
                      {
                          _instance = new CrusadersGameDataSet();
                      }
                  }
              }
              return _instance;
          }
      }
      #endregion

      public List<AbilityDef>                 AbilityDefines = new List<AbilityDef>();
      public Dictionary<int, AchievementDef>  AchievementDefines = new Dictionary<int, AchievementDef>();
      public List<AreaDef>                    AreaDefines = new List<AreaDef>();
      public List<BuffDef>                    BuffDefines = new List<BuffDef>();
      public List<CampaignDef>                CampaignDefines = new List<CampaignDef>();
      public List<ChangeLogDef>               ChangeLogDefines = new List<ChangeLogDef>();
      public List<NewsDef>                    NewsDefines = new List<NewsDef>();
      public List<ChestTypeDef>               ChestTypeDefines = new List<ChestTypeDef>();
      public List<PlayHistoryDef>             PlayHistoryDefines = new List<PlayHistoryDef>();
      public List<DailyQuestDef>              DailyQuestDefines = new List<DailyQuestDef> ();
      public List<FormationAbilityDef>        FormationAbilityDefines = new List<FormationAbilityDef>();
      public List<FormationDef>               FormationDefines = new List<FormationDef>();
      public List<FormationSaveDef>           FormationSaveDefines = new List<FormationSaveDef>();
      public List<FormationSlotDef>           FormationSlotDefines = new List<FormationSlotDef>();
      public List<GraphicDef>                 GraphicDefs = new List<GraphicDef>();
      public List<HeroDef>                    HeroDefines = new List<HeroDef>();
      /// <summary>
      /// Filled together with HeroDefines by the three-argument AddRecordSet call in ReadData,
      /// giving GetHeroDefByID a hash lookup instead of a list scan.
      /// </summary>
      public Dictionary<int, HeroDef>         HeroDefinesByID = new Dictionary<int, HeroDef>();
      public List<LootDef>                    LootDefines = new List<LootDef>();
      public Dictionary<int, LootDef>         LootDefinesByID = new Dictionary<int, LootDef>();
      public List<MapDef>                     MapDefines = new List<MapDef>();
      public List<MonsterDef>                 MonsterDefines = new List<MonsterDef>();
      public List<ObjectiveDef>               ObjectiveDefines = new List<ObjectiveDef>();
      public List<PromotionDef>               PromotionDefines = new List<PromotionDef>();
      public List<SoundDef>                   SoundDefines = new List<SoundDef>();
      public List<TalentDef>                  TalentDefines = new List<TalentDef>();
      public List<TextDef>                    TextDefines = new List<TextDef>();
      /// <summary>
      /// Built in ReadData from TextDefines; when several text defs share a key, the first one in
      /// list order is the one kept.
      /// </summary>
      public Dictionary<string, TextDef>      TextDefinesByKey = new Dictionary<string, TextDef>();
      public List<UpgradeDef>                 UpgradeDefines = new List<UpgradeDef>();
      public Dictionary<string, EffectDef>    EffectDefines = new Dictionary<string, EffectDef>();
      public List<PremiumItemDef>             PremiumItemDefines = new List<PremiumItemDef> ();
      /// <summary>
      /// Each premium item is stored here twice, under its mobile SKU and its iOS SKU, so either
      /// store's SKU finds the same def.
      /// </summary>
      public Dictionary<string, PremiumItemDef>             PremiumItemDefinesBySku = new Dictionary<string, PremiumItemDef> ();
      public List<MissionDef>                 MissionDefines = new List<MissionDef> ();
      public List<MissionTagDef>              MissionTagDefines = new List<MissionTagDef>();
      public List<LanguageDef>              LanguageDefines = new List<LanguageDef>();
      /// <summary>
      /// Maps a tag to the first MissionTagDef carrying it; later defs with the same tag are not
      /// indexed.
      /// </summary>
      public Dictionary<string, MissionTagDef> MissionTagDefinesByTag = new Dictionary<string, MissionTagDef>();
      public List<CraftingMaterialDef>        CraftingMaterialDefines = new List<CraftingMaterialDef>();
      public Dictionary<int, CraftingMaterialDef> CraftingMaterialDefinesByID = new Dictionary<int, CraftingMaterialDef>();
      public List<CraftingCostDef>            CraftingCostDefines = new List<CraftingCostDef> ();
      public Dictionary<int, CraftingCostDef> CraftingCostDefinesByID = new Dictionary<int, CraftingCostDef> ();
      public List<CrusadersGame.Tutorial.TutorialStateDef> TutorialStateDefines = new List<CrusadersGame.Tutorial.TutorialStateDef>();


      /// <summary>
      /// Static and shared across the process; LocalizeString reads it, and a missing key makes the
      /// caller fall back to the text after the bar.
      /// </summary>
      public static Dictionary<string, string> TranslatedStrings = new Dictionary<string, string>();
      /// <summary>
      /// Cache for GetUpgradesByHero; stays null until the first call, then is never rebuilt by
      /// this class.
      /// </summary>
      public static Dictionary<int, List<UpgradeDef>> UpgradesByHero = null;

      /// <summary>
      /// Each section is optional, and a null payload does nothing. Sections are read in a fixed
      /// order, and the AllDataLoaded pass runs only after all of them, so that hook can see
      /// collections read later in the same call.
      /// </summary>
      public override void ReadData (Dictionary<string, object> details)
      {
          if (details != null) {
              if (details.ContainsKey ("text_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "text_defines");
                  AddRecordSet<TextDef> (def_data, TextDefines);
              }

              // Runs even when the payload has no text section, indexing whatever TextDefines
              // already holds; keys indexed earlier are skipped, so the first def for a key stays.
              foreach (TextDef t in TextDefines) {
                  if (TextDefinesByKey.ContainsKey(t.Key)) {
                      continue;
                  } else {
                      TextDefinesByKey.Add (t.Key, t);
                  }
              }

              if (details.ContainsKey ("ability_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "ability_defines");
                  AddRecordSet<AbilityDef> (def_data, AbilityDefines);
              }

              if (details.ContainsKey ("premium_item_defines"))
              {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj(details, "premium_item_defines");
                  AddRecordSet<PremiumItemDef>(def_data, PremiumItemDefines);

                  foreach (PremiumItemDef p in PremiumItemDefines)
                  {
                      Debug.Log("ALEXBUG ID:"+p.ID+ " Name:"+p.Name+ " Sku:"+p.MobileSku);
                      // The indexer overwrites rather than throws, so if two items share a SKU the
                      // one later in the list wins; the iOS SKU is written second and takes
                      // precedence if it equals another item's mobile SKU.
                      PremiumItemDefinesBySku[p.MobileSku] = p;
                      PremiumItemDefinesBySku[p.IosSku] = p;
                  }

              }

              if (details.ContainsKey ("achievement_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "achievement_defines");
                  // Achievements are stored only in a dictionary, keyed by the record field named
                  // "id", so GetAchievementDefByID needs no list scan.
                  AddRecordSet<AchievementDef, int> (def_data, "id", AchievementDefines);
              }

              if (details.ContainsKey ("area_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "area_defines");
                  AddRecordSet<AreaDef> (def_data, AreaDefines);
              }

              if (details.ContainsKey ("buff_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "buff_defines");
                  AddRecordSet<BuffDef> (def_data, BuffDefines);
              }

              if (details.ContainsKey ("campaign_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "campaign_defines");
                  AddRecordSet<CampaignDef> (def_data, CampaignDefines);
              }

              if (details.ContainsKey ("changelog_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "changelog_defines");
                  AddRecordSet<ChangeLogDef> (def_data, ChangeLogDefines);
              }

              if (details.ContainsKey ("news_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "news_defines");
                  AddRecordSet<NewsDef> (def_data, NewsDefines);
              }

              if (details.ContainsKey ("chest_type_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "chest_type_defines");
                  AddRecordSet<ChestTypeDef> (def_data, ChestTypeDefines);
              }

              if (details.ContainsKey ("daily_quest_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "daily_quest_defines");
                  AddRecordSet<DailyQuestDef> (def_data, DailyQuestDefines);
              }

              if (details.ContainsKey ("effect_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "effect_defines");
                  // Effects are keyed by the record field "effect_key"; GetEffectDefByKey relies
                  // on this dictionary and adds placeholder entries to it on a miss.
                  AddRecordSet<EffectDef, string> (def_data, "effect_key", EffectDefines);
              }

              if (details.ContainsKey ("formation_ability_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "formation_ability_defines");
                  AddRecordSet<FormationAbilityDef> (def_data, FormationAbilityDefines);
              }

              if (details.ContainsKey ("graphic_defines")) {
                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "graphic_defines");
                  foreach (Dictionary<string, object> data in def_data) {

                      // One name set record can expand into several GraphicDef entries; all of
                      // them go into GraphicDefs whatever happens in the factory step below.
                      GraphicDefNameSet defSet = new GraphicDefNameSet (data);
                      foreach (GraphicDef def in defSet.Defs) {
                          GraphicDefs.Add (def);
                      }                    
                 
                      GraphicDef defaultSize = defSet.GetDefaultSize();
                      // A def counts as a character graphic when its folder path contains
                      // "Character/" anywhere; a missing default size is treated as not a
                      // character, but is then skipped by the next test anyway.
                      bool isCharacter = (defaultSize != null) && (defaultSize.Folder.IndexOf("Character/") != -1);
                      //NOTE: Do not add all graphic defs to the graphic factory, only those actually served from the backend / CDN
                      if (defaultSize != null && isCharacter == false) {
                          // Only sets whose default size has a positive Version or AssetID reach
                          // the graphic factory; a set with both at zero or below stays in
                          // GraphicDefs alone.
                          if (defaultSize.Version > 0 || defaultSize.AssetID > 0)
                          {
                              GraphicFactory.Instance.AddGraphicName(defSet);
                          }
                      }
                  }

              }

              if (details.ContainsKey ("hero_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "hero_defines");
                  // Heroes are added to both the list and the ID dictionary in one pass, so the
                  // two stay in step for this section.
                  AddRecordSet<HeroDef> (def_data, HeroDefines, HeroDefinesByID);
              }

              if (details.ContainsKey ("loot_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "loot_defines");
                  AddRecordSet<LootDef> (def_data, LootDefines, LootDefinesByID);
              }

              if (details.ContainsKey ("monster_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "monster_defines");
                  AddRecordSet<MonsterDef> (def_data, MonsterDefines);
              }

              if (details.ContainsKey ("map_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "map_defines");
                  AddRecordSet<MapDef> (def_data, MapDefines);
              }

              if (details.ContainsKey ("objective_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "objective_defines");
                  AddRecordSet<ObjectiveDef> (def_data, ObjectiveDefines);
              }

              if (details.ContainsKey ("sound_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "sound_defines");
                  AddRecordSet<SoundDef> (def_data, SoundDefines);
              }

              if (details.ContainsKey ("talent_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "talent_defines");
                  AddRecordSet<TalentDef> (def_data, TalentDefines);
              }

              if (details.ContainsKey ("upgrade_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "upgrade_defines");
                  AddRecordSet<UpgradeDef> (def_data, UpgradeDefines);
        // Swaps RequiredLevel and BaseCost between the two upgrades named by the ProtipManager
        // constants, right after the upgrade section is read. GetUpgradeDefByID returns null for
        // an absent ID, so both upgrades must be in the loaded data for these swaps to run.
        UpgradeDef loneWolfUpgradeDef = GetUpgradeDefByID(ProtipManager.EmoUpgrade_LoneWolf);
        UpgradeDef sadStoryUpgradeDef = GetUpgradeDefByID(ProtipManager.EmoUpgrade_SadStory);
        // Example: if the first upgrade needs level 50 at cost 1000 and the second level 75 at
        // cost 4000, afterwards the first needs 75 at 4000 and the second 50 at 1000.
        int swap_EmoUpgrades_Int = loneWolfUpgradeDef.RequiredLevel;
        loneWolfUpgradeDef.RequiredLevel = sadStoryUpgradeDef.RequiredLevel;
        sadStoryUpgradeDef.RequiredLevel = swap_EmoUpgrades_Int;
        double swap_EmoUpgrades_Double = loneWolfUpgradeDef.BaseCost;
        loneWolfUpgradeDef.BaseCost = sadStoryUpgradeDef.BaseCost;
        sadStoryUpgradeDef.BaseCost = swap_EmoUpgrades_Double;
              }

              if (details.ContainsKey ("mission_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "mission_defines");
                  AddRecordSet<MissionDef> (def_data, MissionDefines);
              }

              if (details.ContainsKey ("mission_tag_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "mission_tag_defines");
                  AddRecordSet<MissionTagDef> (def_data, MissionTagDefines);
                  // Runs over the whole MissionTagDefines list, so tags from earlier calls are
                  // checked too; ContainsKey keeps the first def per tag and avoids the exception
                  // Add would throw on a duplicate.
                  foreach (MissionTagDef m in MissionTagDefines)
                  {
                      if (!MissionTagDefinesByTag.ContainsKey(m.Tag))
                      {
                          MissionTagDefinesByTag.Add(m.Tag, m);
                      }
                  }
              }
              
              if (details.ContainsKey ("language_defines")) {
                  
                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "language_defines");
                  AddRecordSet<LanguageDef> (def_data, LanguageDefines);
              }

              if (details.ContainsKey ("crafting_material_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "crafting_material_defines");
                  AddRecordSet<CraftingMaterialDef> (def_data, CraftingMaterialDefines, CraftingMaterialDefinesByID);
              }

              if (details.ContainsKey ("crafting_cost_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "crafting_cost_defines");
                  AddRecordSet<CraftingCostDef> (def_data, CraftingCostDefines, CraftingCostDefinesByID);
              }

              if (details.ContainsKey ("tutorial_state_defines")) {

                  List<Dictionary<string, object>> def_data = SafeRead.ListDictStrObj (details, "tutorial_state_defines");
                  AddRecordSet<CrusadersGame.Tutorial.TutorialStateDef> (def_data, TutorialStateDefines);
                  // The tutorial runs its states in id order.
                  TutorialStateDefines.Sort ((a, b) => a.ID.CompareTo (b.ID));
              }



              // From here each collection's defs are told that loading has finished; doing this
              // after every section has been read lets a def's hook resolve references into other
              // collections filled above.
              AbilityDefines.ForEach (def => 
        {
          def.AllDataLoaded ();
        });

              AchievementDefines.ForEach (def => 
        {
          def.AllDataLoaded ();
        });

              AreaDefines.ForEach (def => 
        {
          def.AllDataLoaded ();
        });

              BuffDefines.ForEach (def => 
        {
          def.AllDataLoaded ();
        });

              CampaignDefines.ForEach (def => 
        {
          def.AllDataLoaded ();
        });

              ChangeLogDefines.ForEach (def => 
        {
          def.AllDataLoaded ();
        });

              ChestTypeDefines.ForEach (def => 
        {
          def.AllDataLoaded ();
        });

              DailyQuestDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              MissionTagDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              MissionDefines.ForEach (def => {
          def.AllDataLoaded ();
        });


              FormationAbilityDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              FormationDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              FormationSaveDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              FormationSlotDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              GraphicDefs.ForEach (def => {
          def.AllDataLoaded ();
        });

              HeroDefines.ForEach (def => 
        {
          def.AllDataLoaded ();
        });
      
              HeroDefinesByID.ForEach (def => 
        {
          def.AllDataLoaded ();
        });

              LootDefines.ForEach (def => 
        {
          def.AllDataLoaded ();
        });

              MapDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              MonsterDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              ObjectiveDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              PromotionDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              SoundDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              TalentDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              TextDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              UpgradeDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              EffectDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              PremiumItemDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              MissionDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              MissionTagDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              CraftingMaterialDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              CraftingCostDefines.ForEach (def => {
          def.AllDataLoaded ();
        });

              TutorialStateDefines.ForEach (def => {
          def.AllDataLoaded ();
        });


          }
      }

      /// <summary>
      /// Returns the live list, so changes made by the caller change the data set itself.
      /// </summary>
      public List<ChestTypeDef> GetAllChestTypeDefines ()
      {
          return ChestTypeDefines;
      }
        
    /// <summary>
    /// Returns the text contents for a key, or the literal "Text not found" instead of null; use
    /// HasTextDefineByKey to tell a real entry from that fallback.
    /// </summary>
    public string GetTextDefineByKey(string key)
    {
      if (TextDefinesByKey.ContainsKey(key)) {
        return TextDefinesByKey[key].Contents;
      }
      return "Text not found";
    }

    /// <summary>
    /// Answers from TextDefinesByKey only, so it reflects the first-def-per-key indexing done in
    /// ReadData.
    /// </summary>
    public bool HasTextDefineByKey(string key)
    {
      return TextDefinesByKey.ContainsKey(key);
    }

      /// <summary>
      /// Linear scan that returns the first def with a matching ID, or null if none matches; most
      /// ID getters below follow this same pattern.
      /// </summary>
      public AbilityDef GetAbilityDefByID (int id)
      {
          for (int x = 0; x < AbilityDefines.Count; x++)
          {
              if (AbilityDefines[x].ID == id)
                  return AbilityDefines[x];
          }
          return null;
      }

      public FormationAbilityDef GetFormationAbilityDefByID (int id)
      {
          for (int x = 0; x < FormationAbilityDefines.Count; x++)
          {
              if (FormationAbilityDefines[x].ID == id)
                  return FormationAbilityDefines[x];
          }
          return null;
      }

      public BuffDef GetBuffDefByID (int id)
      {
          for (int x = 0; x < BuffDefines.Count; x++)
          {
              if (BuffDefines[x].ID == id)
                  return BuffDefines[x];
          }
          return null;
      }

      public CampaignDef GetCampaignDefByID (int id)
      {
          for (int x = 0; x < CampaignDefines.Count; x++)
          {
              if (CampaignDefines[x].ID == id)
                  return CampaignDefines[x];
          }
          return null;
      }

      public DailyQuestDef GetDailyQuestDefByID (int id)
      {
          for (int x = 0; x < DailyQuestDefines.Count; x++)
          {
              if (DailyQuestDefines[x].ID == id)
                  return DailyQuestDefines[x];
          }

          return null;
      }

      public ObjectiveDef GetObjectiveDefByID (int id)
      {
          for (int x = 0; x < ObjectiveDefines.Count; x++)
          {
              if (ObjectiveDefines[x].ID == id)
                  return ObjectiveDefines[x];
          }
          return null;
      }

      public ChestTypeDef GetChestTypeDefByID (int id)
      {
          for (int x = 0; x < ChestTypeDefines.Count; x++)
          {
              if (ChestTypeDefines[x].ID == id)
                  return ChestTypeDefines[x];
          }
          return null;
      }

      /// <summary>
      /// Uses the ID dictionary filled beside LootDefines, so lookup does not depend on list
      /// length.
      /// </summary>
      public LootDef GetLootDefByID (int id)
      {
          if (LootDefinesByID.ContainsKey (id)) {
              return LootDefinesByID [id];
          }
          return null;
      }

      public MapDef GetMapDefByID (int id)
      {
          for (int x = 0; x < MapDefines.Count; x++)
          {
              if (MapDefines[x].ID == id)
                  return MapDefines[x];
          }
          return null;
      }
      /// <summary>
      /// Hash lookup through HeroDefinesByID; returns null for unknown IDs rather than throwing.
      /// </summary>
      public HeroDef GetHeroDefByID (int id)
      {
          return HeroDefinesByID.ContainsKey (id) ? HeroDefinesByID[id] : null;
      }

      public MonsterDef GetMonsterDefByID (int id)
      {
          for (int x = 0; x < MonsterDefines.Count; x++)
          {
              if (MonsterDefines[x].ID == id)
                  return MonsterDefines[x];
          }
          return null;
      }


      public TalentDef GetTalentDefByID (int id)
      {
          for (int x = 0; x < TalentDefines.Count; x++)
          {
              if (TalentDefines[x].ID == id)
                  return TalentDefines[x];
          }
          return null;
      }

      /// <summary>
      /// Linear scan over UpgradeDefines; ReadData also uses it to find the two upgrades whose
      /// level and cost it swaps.
      /// </summary>
      public UpgradeDef GetUpgradeDefByID (int id)
      {
          for (int x = 0; x < UpgradeDefines.Count; x++)
          {
              if (UpgradeDefines[x].ID == id)
                  return UpgradeDefines[x];
          }
          return null;
      }

      /// <summary>
      /// Achievements have no list, so this dictionary is the only way to find one; a miss gives
      /// null.
      /// </summary>
      public AchievementDef GetAchievementDefByID (int id)
      {
          return AchievementDefines.ContainsKey (id) ? AchievementDefines[id] : null;
      }

      public MissionDef GetMissionDefByID (int id)
      {
          for (int x=0; x<MissionDefines.Count; x++)
          {
              if (MissionDefines[x].ID == id)
                  return MissionDefines[x];
          }
          return null;
      }

      public MissionTagDef GetMissionTagDefByID (int id)
      {
          for (int x=0; x<MissionTagDefines.Count; x++)
          {
              if (MissionTagDefines[x].ID == id)
                  return MissionTagDefines[x];
          }
          return null;
      }

      /// <summary>
      /// Resolves through MissionTagDefinesByTag, so with duplicate tags it returns the first def
      /// that carried the tag.
      /// </summary>
      public MissionTagDef GetMissionTagDefByTag (string tag)
      {
          return MissionTagDefinesByTag.ContainsKey(tag) ? MissionTagDefinesByTag[tag] : null;
      }

      public PremiumItemDef GetPremiumItemDefByID (int id)
      {
          for (int x = 0; x < PremiumItemDefines.Count; x++)
          {
              if (PremiumItemDefines[x].ID == id)
                  return PremiumItemDefines[x];
          }
          return null;
      }

      /// <summary>
      /// Matches either platform's SKU because ReadData indexed each item under both.
      /// </summary>
      public PremiumItemDef GetPremiumItemDefBySku (string sku)
      {
          return PremiumItemDefinesBySku.ContainsKey (sku) ? PremiumItemDefinesBySku[sku] : null;
      }



      /// <summary>
      /// Never returns null: an unknown key gets a new EffectDef with only its key set, which is
      /// stored so later calls for the same key return that same object.
      /// </summary>
      public EffectDef GetEffectDefByKey (string key)
      {
          if (!EffectDefines.ContainsKey (key)) {
              EffectDef defaultDef = new EffectDef ();
              defaultDef.EffectKey = key;
              EffectDefines.Add (key, defaultDef);
          }
          return EffectDefines[key];
      }

      /// <summary>
      /// Dictionary-backed like the hero and loot getters; returns null for an ID that was not
      /// loaded.
      /// </summary>
      public CraftingMaterialDef GetCraftingMaterialDefByID (int id)
      {
          return CraftingMaterialDefinesByID.ContainsKey(id) ? CraftingMaterialDefinesByID[id] : null;
      }

      public CraftingCostDef GetCraftingCostDefByID (int id)
      {
          return CraftingCostDefinesByID.ContainsKey(id) ? CraftingCostDefinesByID[id] : null;
      }


      public static void LocalizeKeys (List<string> keys, Dictionary<string, object> data, List<string> excludeKeys = null)
      {
      }

      /// <summary>
      /// Takes text of the form "KEY|fallback". Example: "HELLO|Hi" returns
      /// TranslatedStrings["HELLO"] if present, otherwise "Hi".
      /// </summary>
      public static string LocalizeString (string input)
      {
          // Splits at the first bar only, so "A|b|c" gives key "A" and fallback "b|c"; text
          // without a bar comes back unchanged.
          string[] strings = input.Split (new char[1] {'|'}, 2);
          if (strings.Length == 2) {
              if(strings[0] == "OBJECTIVE_27_INFLATION_REQUIREMENTS_TEXT")
              {
                  Debug.Log("key");
              }
              if (TranslatedStrings.ContainsKey (strings [0])) {
                  return TranslatedStrings [strings [0]];
              } else {
                  return strings [1];
              }
          } else {
              return input;
          }
      }

      /// <summary>
      /// On first call groups the singleton's current UpgradeDefines by HeroID and caches the
      /// result; upgrades read afterwards, or level changes made afterwards, are not reflected.
      /// </summary>
      public static List<UpgradeDef> GetUpgradesByHero (int hero_id)
      {
          if (UpgradesByHero == null) {
              UpgradesByHero = new Dictionary<int, List<UpgradeDef>> ();
              List<UpgradeDef> upgrades = Instance.UpgradeDefines;
              for (int u = 0; u < upgrades.Count; u++) {
                  if (!UpgradesByHero.ContainsKey (upgrades [u].HeroID)) {
                      UpgradesByHero [upgrades [u].HeroID] = new List<UpgradeDef> ();
                  }

                  UpgradesByHero [upgrades [u].HeroID].Add (upgrades [u]);
              }

              // Sorts each hero's list by RequiredLevel ascending, e.g. levels 75, 10 and 200
              // become 10, 75, 200; the subtraction comparator gives negative when a needs a lower
              // level.
              foreach (List<UpgradeDef> heroUpgrades in UpgradesByHero.Values) {
                  heroUpgrades.Sort ((UpgradeDef a, UpgradeDef b) => {
                      return a.RequiredLevel - b.RequiredLevel;
                  });
              }
          }

          // A hero with no upgrades gets a new empty list that is not cached, whereas known heroes
          // get the cached list itself, which callers share.
          return UpgradesByHero.ContainsKey (hero_id) ? UpgradesByHero [hero_id] : new List<UpgradeDef>();
      }


      /// <summary>
      /// Returns the live premium item list, the same one ReadData fills and the by-ID getter
      /// scans.
      /// </summary>
      public List<PremiumItemDef> GetAllPremiumItemDefines()
      {
          return PremiumItemDefines;
      }
    }     
}
