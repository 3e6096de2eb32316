/*
 * Builds an HTML report that breaks down the active campaign's DPS and gold multiplier by effect
 * source, writes it to the temporary cache folder and opens it. ProduceBreakdown first renders a
 * portrait for each unbenched hero into a base64 PNG and waits until they have loaded.
 * BreakdownDPS and BreakdownGold then build a tree of Section nodes, moving a shared cursor
 * (current) with StartSection and EndSection. Last, ProduceFile serialises every root in
 * allContents through the templates. Every effect query includes dead and benched heroes and turns
 * status off. Values are queried once for a total, once per pool, once per display category and
 * once per single effect, and the line format is picked per GroupType through
 * valueDisplayerByType.
 */
namespace CrusadersGame.GameScreen
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using CrusadersGame.Defs;
	using CrusadersGame.Effects;
	using CrusadersGame.FormationAbilities;
	using CrusadersGame.GameUtils;
	using CrusadersGame.SpecialEvent;
	using CrusadersGame.User;
	using Engine.Core;
	using Engine.Display;
	using Engine.Utilities;
	using UnityEngine;
	using Application = UnityEngine.Application;
	
	/// <summary>
	/// Keeps mutable build state in fields shared by every method: the section cursor, the list of
	/// root sections and the portrait cache.
	/// </summary>
	public class EffectBreakdown
	{	
		CrusadersGameController controller;
		ActiveCampaignData activeCampaign;
		UserData userData;
		
		/// <summary>
		/// Registers a line builder for each of the four GroupType values. BreakdownEffect and
		/// CreateSectionFromList index this map directly, so a type with no entry would throw
		/// KeyNotFoundException.
		/// </summary>
		public EffectBreakdown(CrusadersGameController controller)
		{
			this.controller = controller;
			this.activeCampaign = controller.ActiveCampaignData;
			this.userData = controller.UserData;
			
			valueDisplayerByType[GroupType.Mult_Mult] = GetMultLine;
			valueDisplayerByType[GroupType.Mult_MultAddGroups] = GetMultLine;
			valueDisplayerByType[GroupType.Mult_Add] = GetAddLine;
			valueDisplayerByType[GroupType.AddDPS] = GetAddDPSLine;
		}

		/// <summary>
		/// Pixel size of each hero portrait. It is used for the portrait request, for the
		/// fit-to-box scale in PortraitLoaded and for the render-texture size.
		/// </summary>
		static int PortraitWidth = 30;
		static int PortraitHeight = 20;

		/// <summary>
		/// Maps each GroupType to the builder that formats a (text, value) pair as a Line; filled
		/// in the constructor.
		/// </summary>
		Dictionary<GroupType, ValueDisplayer> valueDisplayerByType = new Dictionary<GroupType, ValueDisplayer>();
		/// <summary>
		/// Base64 PNG per hero ID. PortraitLoaded fills it, and entries are kept across calls, so
		/// GetHeroGraphics only requests heroes that are not cached yet.
		/// </summary>
		Dictionary<int, string> heroPortraitsEncoded = new Dictionary<int, string>();
		
		/// <summary>
		/// Counts outstanding portrait loads: GetHeroGraphics adds one Wait per request, and
		/// PortraitLoaded releases each with WaitDone.
		/// </summary>
		CountWaiter graphicWaiter = new CountWaiter(CountWaiter.CountWaiterMode.WaitForGo);

		/// <summary>
		/// The report is built only after the portraits are ready. BreakdownDPS reads
		/// heroPortraitsEncoded by indexer and would throw for an unbenched hero with no entry.
		/// </summary>
		public void ProduceBreakdown()
		{
			GetHeroGraphics(ProduceBreakdownWithGraphics);
		}

		/// <summary>
		/// Each Breakdown call opens its own root section. ProduceFile has to come last because it
		/// serialises allContents.
		/// </summary>
		void ProduceBreakdownWithGraphics()
		{			
			BreakdownDPS();
			BreakdownGold();

			ProduceFile();
		}
		
		/// <summary>
		/// Builds the DPS root: global multipliers first, then a Crusaders section with each hero's
		/// multiplied DPS, then an Additional section with flat added DPS.
		/// </summary>
		void BreakdownDPS()
		{
			InitRootSection(GetTotalDPSLine("Total DPS", "DPS", activeCampaign.DPS));
			BreakdownEffect("<span style='color:#bd8010'>Global DPS Mult</span>", activeCampaign.Effects, new List<EffectApplicationGroup> { EffectCollection.GlobalDpsMult }, 1, GroupType.Mult_Mult);
			BreakdownEffect("<span style='color:#ff4500'>Global DPS Mult Add</span>", activeCampaign.Effects, new List<EffectApplicationGroup> { EffectCollection.GlobalDpsMultAdd }, 1, GroupType.Mult_MultAddGroups);
						
			// mult holds each unbenched hero's full DPS, meaning base DPS at its level run through
			// the three multiplier groups, not a bare multiplier. add holds flat added DPS
			// starting from 0. Dictionary.Add throws if two unbenched heroes share a Def.ID.
			Dictionary<int, double> mult = new Dictionary<int, double>();
			Dictionary<int, double> add = new Dictionary<int, double>();
			
			foreach (Hero h in userData.HeroHandler.Heroes)
			{
				if (!h.Benched)
				{
					mult.Add(h.Def.ID, h.Effects.GetEffectValue(new List<EffectApplicationGroup> { EffectCollection.HeroDpsMult, EffectCollection.HeroDpsMultAdd, EffectCollection.HeroDpsMultPools }, h.Def.GetBaseDPSAtLevel(h.Level), new EffectQueryParams(controller, includeFromDeadHeroes: true, includeBenchedHeroes: true, withStatus: false)));
					add.Add(h.Def.ID, h.Effects.GetEffectValue(new List<EffectApplicationGroup> { EffectCollection.HeroDpsAdd }, 0, new EffectQueryParams(controller, includeFromDeadHeroes: true, includeBenchedHeroes: true, withStatus: false)));
				}
			}
			
			// The Crusaders header is the sum of every unbenched hero's multiplied DPS; for
			// example, heroes at 100 and 250 give 350.
			StartSection(GetDPSLine("Crusaders", "DPS", mult.Values.Sum()));
			foreach (Hero h in userData.HeroHandler.Heroes)
			{	
				if (!h.Benched)
				{
					// The portrait is embedded inline as a data URI, so the written HTML file
					// needs no image files next to it.
					string portraitText = "<img class='portrait' src='data:image/png;base64," + heroPortraitsEncoded[h.Def.ID] + "'>";
				
					StartSection(GetDPSLine(portraitText + h.Def.Name, "DPS", mult[h.Def.ID]));
					AddLine(GetDPSLine("Base", "DPS", h.Def.GetBaseDPSAtLevel(h.Level)));
					// The three multiplier groups get separate sections with different GroupTypes.
					// HeroDpsMultAdd lines are shown as additions, and HeroDpsMultPools as pooled
					// add groups whose entries have their base of 1 removed.
					BreakdownEffect("DPS Mult", h.Effects, new List<EffectApplicationGroup> { EffectCollection.HeroDpsMult }, 1, GroupType.Mult_Mult);
					BreakdownEffect("DPS Mult Add",  h.Effects, new List<EffectApplicationGroup> { EffectCollection.HeroDpsMultAdd }, 1, GroupType.Mult_Add);
					BreakdownEffect("DPS Mult Pooled", h.Effects, new List<EffectApplicationGroup> { EffectCollection.HeroDpsMultPools }, 1, GroupType.Mult_MultAddGroups);								
					
					EndSection();
				}
			}
			EndSection();
			
			
			// Flat additions start from an initial value of 0 and use the AddDPS builder, so each
			// value reads as "+ ... DPS".
			StartSection(GetAddDPSLine("Additional", add.Values.Sum()));			
			foreach (Hero h in userData.HeroHandler.Heroes)
			{
				if (!h.Benched)
				{
					string portraitText = "<img class='portrait' src='data:image/png;base64," + heroPortraitsEncoded[h.Def.ID] + "'>";
					
					StartSection(GetAddDPSLine(portraitText + h.Def.Name, add[h.Def.ID]));
					BreakdownEffect("Added DPS", h.Effects, new List<EffectApplicationGroup> { EffectCollection.HeroDpsAdd }, 0, GroupType.AddDPS);				
					EndSection();
				}
			}
			EndSection();
		}

		/// <summary>
		/// Gold has no per-hero part. Its root shows the campaign's GoldMultiplier, with the
		/// additive-pool group listed before the multiplicative one.
		/// </summary>
		void BreakdownGold()
		{
			InitRootSection(GetTotalMultLine("Total Gold Bonus", activeCampaign.GoldMultiplier));
			BreakdownEffect("<span style='color:#ff4500'>Gold Mult Add</span>", activeCampaign.Effects, new List<EffectApplicationGroup> { EffectCollection.GoldMultAdd }, 1, GroupType.Mult_MultAddGroups);
			BreakdownEffect("<span style='color:#bd8010'>Gold Mult</span>", activeCampaign.Effects, new List<EffectApplicationGroup> { EffectCollection.GoldMultMult }, 1, GroupType.Mult_Mult);
		}
		
		/// <summary>
		/// Adds one section under the current one for a set of effect groups. The header shows the
		/// combined value starting from initialValue. Effects are then split by PoolName, and each
		/// pool appears either as categorised subsections from GetDisplaySections or, for a pool
		/// name the switch does not handle, as one line with that pool's value. Nothing is added
		/// when no effect passes AllowForQuery.
		/// </summary>
		void BreakdownEffect(string title, EffectCollection owner, List<EffectApplicationGroup> effectGroups, double initialValue, GroupType groupType)
		{
			// The HashSet keeps each effect once, even if it is returned more than once for the
			// given groups.
			HashSet<Effect> effects = new HashSet<Effect>(owner.GetEffectsForOutputWithParent(effectGroups));
			Dictionary<string, HashSet<Effect>> effectsByPool = new Dictionary<string, HashSet<Effect>>();
			
			if (effects.Where(effect => effect.AllowForQuery(new EffectQueryParams(controller, includeFromDeadHeroes: true, includeBenchedHeroes: true, withStatus: false))).None())
			{
				// No effects of this type
				return;
			}
			
			StartSection(valueDisplayerByType[groupType](title, owner.GetEffectValue(effectGroups, initialValue, new EffectQueryParams(controller, includeFromDeadHeroes: true, includeBenchedHeroes: true, withStatus: false))));
			
			foreach (Effect effect in effects)
			{
				if (!effectsByPool.ContainsKey(effect.PoolName))
				{
					effectsByPool.Add(effect.PoolName, new HashSet<Effect>());
				}
				
				effectsByPool[effect.PoolName].Add(effect);
			}
			
			foreach (string poolName in effectsByPool.Keys)
			{				
				// The pool value is the groups' value from initialValue with only this pool's
				// effects admitted. It is displayed only in the fallback line for unhandled pool
				// names.
				double poolValue = owner.GetEffectValue(effectGroups, initialValue, new EffectQueryParams(controller, includeFromDeadHeroes: true, includeBenchedHeroes: true, withStatus: false, filterFunc: (effect) => effect.PoolName == poolName));
			
				// Bundles the query recipe, so category and single-effect values in
				// GetDisplaySections are computed the same way as the section total.
				EffectSection section = new EffectSection
				{
					Groups = effectGroups,
					InitialValue = initialValue,
					Owner = owner
				};

				List<Section> sections = null;

				switch (poolName)
				{
					// Loot splits on HeroID: sources with a non-zero HeroID are listed as Loot and
					// those with HeroID 0 as Trinkets.
					case "LootDef":
						sections = GetDisplaySections(section, effectsByPool[poolName], groupType, new List<DisplaySection<LootDef>>
						{
							new DisplaySection<LootDef>
							{				
								Name = "Loot",
								Filter = (def) => def.HeroID != 0,
								SourceName = (e, def) => def.Name,
							},
							new DisplaySection<LootDef>
							{
								Name = "Trinkets",
								Filter = (def) => def.HeroID == 0,
								SourceName = (e, def) => def.Name,
							}
						});
						break;
					case "TalentDef":
						sections = GetDisplaySections(section, effectsByPool[poolName], groupType, new List<DisplaySection<TalentDef>>
						{
							new DisplaySection<TalentDef>
							{				
								Name = "Talents",
								SourceName = (e, def) => def.Name,
							}
						});
						break;
					case "FormationAbilityEffectHandler":
						sections = GetDisplaySections(section, effectsByPool[poolName], groupType, new List<DisplaySection<FormationAbilityEffectHandler>>
						{
							new DisplaySection<FormationAbilityEffectHandler>
							{				
								Name = "Formation Abilities",
								SourceName = (e, handler) => handler.Parent.Def.Name + " (From " + handler.Parent.OwnerName + ")",
							}
						});
						break;
					case "FormationAbility":
						sections = GetDisplaySections(section, effectsByPool[poolName], groupType, new List<DisplaySection<FormationAbility>>
						{
							new DisplaySection<FormationAbility>
							{				
								Name = "Additional Formation Ability Effects",
								SourceName = (e, handler) => handler.Def.Name + " (From " + handler.OwnerName + ")",
							}
						});
						break;
					case "AchievementDef":
						sections = GetDisplaySections(section, effectsByPool[poolName], groupType, new List<DisplaySection<AchievementDef>>
						{
							new DisplaySection<AchievementDef>
							{				
								Name = "Achievements",
								SourceName = (e, def) => def.Name,
							}
						});
						break;
					case "UpgradeDef":
						sections = GetDisplaySections(section, effectsByPool[poolName], groupType, new List<DisplaySection<UpgradeDef>>
						{
							new DisplaySection<UpgradeDef>
							{				
								Name = "Upgrades",
								SourceName = (e, def) => def.Name,
							}
						});
						break;
					case "BuffDef":
						sections = GetDisplaySections(section, effectsByPool[poolName], groupType, new List<DisplaySection<BuffDef>>
						{
							new DisplaySection<BuffDef>
							{				
								Name = "Buffs",
								SourceName = (e, def) => def.Name,
							}
						});
						break;
					// One subsection is built per special event, each filtered by identity against
					// that event's handler, and all are nested under a single Events category. The
					// outer category has no Filter, so it takes every effect whose source is a
					// SpecialEventHandler before the subsections divide them.
					case "SpecialEventHandler":
						List<DisplaySection<SpecialEventHandler>> events = new List<DisplaySection<SpecialEventHandler>>();
						
						foreach (SpecialEventHandler seHandler in controller.UserData.SpecialEvents.Events)
						{
							// Capture seHandler so we know which handler to compare with (Because the DisplaySection must work on the source class)
							SpecialEventHandler local = seHandler;
							
							// Each subsection line is named after the hero that the effect
							// targets, taken from the effect's Target.
							events.Add(new DisplaySection<SpecialEventHandler>
							{				
								Name = seHandler.Name,
								Filter = (e) => e == local,
								SourceName = (e, handler) => "Buff on " + e.Target.GetThisAs<Hero>().Def.Name,
							});
						}
					
						sections = GetDisplaySections(section, effectsByPool[poolName], groupType, new List<DisplaySection<SpecialEventHandler>>
						{
							new DisplaySection<SpecialEventHandler>
							{				
								Name = "Events",
								SourceName = (e, handler) => handler.Name,
								SubSections = events
							}
						});
						break;
				}

				// null here means the pool name matched no case in the switch.
				if (sections == null)
				{
					AddLine(valueDisplayerByType[groupType](poolName, poolValue));
				}
				else
				{
					foreach (Section s in sections)
					{
						AddSection(s);
					}
				}
			}
			
			if (effectsByPool.Count == 0)
			{				
				AddLine(new Line("None"));
			}
			
			// Moves the cursor back to the section that was current before this call, which keeps
			// StartSection and EndSection paired.
			EndSection();
		}
		
		/// <summary>
		/// A source matches when it is a T and the display section either has no Filter or its
		/// Filter accepts it. An effect whose Source is another type, or null, never matches.
		/// </summary>
		bool FilterEffect<T>(Effect effect, DisplaySection<T> displaySection) where T : class
		{
			if (effect.Source is T)
			{
				T val = effect.Source as T;
				if (displaySection.Filter == null || displaySection.Filter(val))
				{
					return true;
				}
			}
			
			return false;
		}
		
		/// <summary>
		/// Builds one Section for each display section that matched at least one effect, recursing
		/// into SubSections with the matched subset. The recursion ends because SubSections
		/// defaults to an empty list. Matched effects are removed from the caller's set, so a later
		/// display section in the same list cannot claim them again. For pooled add groups
		/// (Mult_MultAddGroups), child lines are drawn with the Mult_Add builder.
		/// </summary>
		List<Section> GetDisplaySections<T>(EffectSection effectSection, HashSet<Effect> effects, GroupType groupType, List<DisplaySection<T>> displaySections) where T : class
		{
			GroupType newType = groupType;
			if (groupType == GroupType.Mult_MultAddGroups)
				newType = GroupType.Mult_Add;
		
			List<Section> sections = new List<Section>();
			foreach (DisplaySection<T> displaySection in displaySections)
			{
				// A new set is built so that removing these effects from the caller's set below
				// leaves this category's own list intact.
				HashSet<Effect> sectionEffects = new HashSet<Effect>(effects.Where(effect => FilterEffect(effect, displaySection)));
				if (sectionEffects.Count > 0)
				{
					// We've found all the effects that match this sub section criteria
					
					// Get the value off of these effects
					double categoryValue = effectSection.Owner.GetEffectValue(effectSection.Groups, effectSection.InitialValue, new EffectQueryParams(controller, includeFromDeadHeroes: true, includeBenchedHeroes: true, withStatus: false, filterFunc: (effect) => sectionEffects.Contains(effect)));
					// RemoveRange changes the set passed in. For the top-level call, that is
					// effectsByPool's entry for this pool.
					effects.RemoveRange(sectionEffects);
					
					// Display each layer of sub sections. Intentionally eats up ALL of the effects, even if the lowest sections
					// doesn't display them all. This implies the filters need to be well designed.
					List<Section> subsections = GetDisplaySections(effectSection, sectionEffects, groupType, displaySection.SubSections);					
					// The subsection recursion above has already removed what it claimed from
					// sectionEffects, so these flat lines list only effects that no subsection
					// took. For example, under Events, an effect from a listed event appears in
					// that event's subsection and not again at the Events level.
					List<Pair<string, double>> values = GetIndividualEffectInfo(effectSection, sectionEffects, displaySection.SourceName);
					sections.Add(CreateSectionFromList(displaySection.Name, subsections, values, groupType, newType, categoryValue));
				}		
			}
			
			return sections;
		}
		
		/// <summary>
		/// The header uses the parent's group type, and child lines use subType. For pooled add
		/// groups, a Base line of 1 is added and 1 is subtracted from each single-effect value. An
		/// effect whose solo query gives 1.25 (initial 1 plus 0.25) is shown as +0.25, so each line
		/// shows only that effect's own contribution above the base.
		/// </summary>
		Section CreateSectionFromList(string name, List<Section> subsections, List<Pair<string, double>> values, GroupType groupType, GroupType subType, double categoryValue)
		{
			Section section = new Section(current, valueDisplayerByType[groupType](name, categoryValue), false);
			foreach (Section sub in subsections)
			{
				section.AddSection(sub);
			}
			
			if (groupType == GroupType.Mult_MultAddGroups)
			{
				// To make sure subgroup values don't add base into each section.
				section.AddLine(valueDisplayerByType[subType]("Base", 1));
			}			

			foreach (Pair<string, double> p in values)
			{
				double val = p.Second;
				
				if (groupType == GroupType.Mult_MultAddGroups)
				{
					val--;
				}
				
				section.AddLine(valueDisplayerByType[subType](p.First, val));
			}
			
			return section;
		}
		
		/// <summary>
		/// Callbacks a DisplaySection uses: one decides whether a source belongs to the category,
		/// the other names a single effect's line.
		/// </summary>
		delegate bool SourceFilter<T>(T source);
		delegate string SourceNamer<T>(Effect effect, T source);
		
		/// <summary>
		/// Returns one (name, value) pair per effect whose source is a T and which passes
		/// AllowForQuery. Each value comes from a query that admits only that effect, and pairs
		/// follow the set's enumeration order.
		/// </summary>
		List<Pair<string, double>> GetIndividualEffectInfo<T>(EffectSection section, HashSet<Effect> effects, SourceNamer<T> sourceName) where T : class
		{
			List<Pair<string, double>> values = new List<Pair<string, double>>();
		
			foreach (Effect e in effects)
			{
				if (e.Source is T && e.AllowForQuery(new EffectQueryParams(controller, includeFromDeadHeroes: true, includeBenchedHeroes: true, withStatus: false)))
				{			
					T t = e.Source as T;
					
					double val = section.Owner.GetEffectValue(section.Groups, section.InitialValue, new EffectQueryParams(controller, includeFromDeadHeroes: true, includeBenchedHeroes: true, withStatus: false, filterFunc: (eff) => eff == e));
					
					values.Add(new Pair<string, double>(sourceName(e, t), val));
				}
			}
			
			return values;
		}
		
		/// <summary>
		/// Shows the shortened form followed by the full double in parentheses, so the reader sees
		/// both.
		/// </summary>
		string FormatNumber(double number)
		{
			return Utils.FormatBigNumber(number) + "  (" + number + ")";
		}
		
		/// <summary>
		/// In these line builders, ValuePre carries the operator (x or +) that renders in the
		/// value-pre span, and the CSS class on the value sets its colour.
		/// </summary>
		Line GetDPSLine(string text, string valType, double val)
		{
			return new Line(text, "<span class='dps'>" + FormatNumber(val) + " " + valType + "</span>");
		}
		
		/// <summary>
		/// Total lines are larger and coloured, and put the value in Value with a leading space.
		/// </summary>
		Line GetTotalDPSLine(string text, string valType, double val)
		{
			return new Line("<span class='dps-big' style='color:navy'>" + text + "</span>", " <span class='dps-big' style='color:blue'>" + FormatNumber(val) + " " + valType + "</span>");
		}
		
		Line GetTotalMultLine(string text, double val)
		{
			return new Line("<span class='dps-big' style='color:#009900'>" + text + "</span>", "x", " <span class='dps-big' style='color:green'>" + FormatNumber(val) + "</span>");
		}
		
		/// <summary>
		/// GetMultLine is registered for both Mult_Mult and Mult_MultAddGroups, GetAddLine for
		/// Mult_Add, and GetAddDPSLine for AddDPS.
		/// </summary>
		Line GetMultLine(string text, double mult)
		{
			return new Line(text, "x", "<span class='mod'>" + FormatNumber(mult) + "</span>");
		}

		Line GetAddLine(string text, double add)
		{
			return new Line(text, "+", "<span class='add'>" + FormatNumber(add) + "</span>");
		}
		
		Line GetAddDPSLine(string text, double add)
		{
			return new Line(text, "+", "<span class='add-dps'>" + FormatNumber(add) + " DPS</span>");
		}

		/// <summary>
		/// Requests a portrait for each unbenched hero that is not cached yet.
		/// ProduceBreakdownWithGraphics is handed to the waiter, and Go is called only after the
		/// loop has registered every wait.
		/// </summary>
		void GetHeroGraphics(Action produceBreakdownWithGraphics)
		{
			graphicWaiter.Init(produceBreakdownWithGraphics);
			
			foreach (Hero h in userData.HeroHandler.Heroes)
			{				
				// Benched heroes are skipped because the report never lists them. Cached IDs are
				// skipped too, so on a repeat call with every portrait cached, no Wait is
				// registered before Go.
				if (!h.Benched && !heroPortraitsEncoded.ContainsKey(h.Def.ID))
				{		
					HeroPortrait portrait = new HeroPortrait();
					portrait.OnLoaded += PortraitLoaded;
					// Wait comes before Init, so even if OnLoaded fired inside Init, its WaitDone
					// would match a wait that is already counted.
					graphicWaiter.Wait();
					portrait.Init(h, PortraitWidth, PortraitHeight);
				}
			}
			
			graphicWaiter.Go();
		}
		
		/// <summary>
		/// Fits the portrait into the PortraitWidth by PortraitHeight box and centres it there. For
		/// example, bounds of 60x20 give scale min(30/60, 20/20) = 0.5, so the portrait becomes
		/// 30x10 and gets a vertical offset of (20 - 10) / 2 = 5 on top of -yMin. It is then
		/// rendered, encoded and cached.
		/// </summary>
		private void PortraitLoaded(HeroPortrait p)
		{
			Drawable portraitDrawable = p.PortraitDrawable;
			
			UnityEngine.Rect portraitRect = portraitDrawable.getBounds(false);
			float scale = Math.Min(PortraitWidth / portraitRect.width, PortraitHeight / portraitRect.height);
			portraitDrawable.ScaleY = portraitDrawable.ScaleX = scale;
			
			portraitRect = portraitRect.ScaleRect(scale, scale);
			
			portraitDrawable.SetLayer(10); // Make sure it's above scrollarea and stuff
			// The portrait is attached to the root, then sorted and updated, so the camera render
			// below draws it at its new transform. It is removed right after rendering.
			Drawable.Root.addChild(portraitDrawable);
			portraitDrawable.X = -portraitRect.xMin + (PortraitWidth - portraitRect.width) / 2;
			portraitDrawable.Y = -portraitRect.yMin + (PortraitHeight - portraitRect.height) / 2;
			portraitDrawable.MatchToSprite();
			Drawable.Root.SortUpdate(Drawable.MaxOrderRange);
			Drawable.Root.DrawableUpdate(0);
			// The render target matches the portrait box, which the offsets above fill.
			UnityEngine.Texture2D texture = GameSettings.Camera.RenderToTexture(1024, PortraitWidth, PortraitHeight);
			portraitDrawable.RemoveFromParent();

			heroPortraitsEncoded[p.Hero.Def.ID] = System.Convert.ToBase64String(texture.EncodeToPNG());
			// Releases the wait registered for this portrait in GetHeroGraphics.
			graphicWaiter.WaitDone();
		}
		
		/// <summary>
		/// A node of the report tree. Parent is fixed at construction and is what EndSection
		/// follows back up.
		/// </summary>
		abstract class Contents
		{
			public readonly Section Parent;
		
			public Contents(Section parent)
			{
				Parent = parent;
			}
			
			public abstract string GetHTML();
		}
		
		/// <summary>
		/// A run of consecutive lines, joined with &lt;br&gt;, each wrapped in a text-contents span
		/// that supplies the left padding.
		/// </summary>
		class Text : Contents
		{
			List<Line> contents = new List<Line>();
										
			public Text(Section parent) : base(parent)
			{
			}
			
			public void AddLine(Line line)
			{
				contents.Add(line);
			}
			
			public override string GetHTML()
			{
				return string.Join("<br>", contents.Select(line => "<span class='text-contents'>" + line.MakeStringFromLine() + "</span>").ToArray());
			}
		}
		
		/// <summary>
		/// A collapsible node with a title line and ordered children, which are Text runs and
		/// nested Sections. It starts collapsed unless opened is set.
		/// </summary>
		class Section : Contents
		{
			Line line;
			List<Contents> contents = new List<Contents>();
			bool opened;
		
			public Section(Section parent, Line line, bool opened = false) : base(parent)
			{
				this.line = line;
				this.opened = opened;
			}
			
			public void AddSection(Section section)
			{
				contents.Add(section);
			}

			/// <summary>
			/// A line joins the last child if that child is a Text run. Otherwise a new run is
			/// started, so a line added after a subsection appears below it, in its own block.
			/// </summary>
			public void AddLine(Line line)
			{
				if (contents.Count == 0 || !(contents.Last() is Text))
				{
					contents.Add(new Text(this));
				}
				
				Text text = contents.Last() as Text;
				text.AddLine(line);
			}
			
			/// <summary>
			/// Children are rendered first and joined with blank lines. $contents is substituted
			/// last, so the earlier Replace calls cannot touch any placeholder-like text inside
			/// nested HTML. The open flag picks the expander glyph and the initial display style.
			/// </summary>
			public override string GetHTML()
			{			
				string html = string.Join("\n\n", contents.Select(content => content.GetHTML()).ToArray());
				
				string ret = sectionTemplate.Replace("$title", line.MakeStringFromLine());
				
				if (opened)
				{
					ret = ret.Replace("$expander_node", minusData).Replace("$contents_style", "display:block");
				}
				else
				{
					ret = ret.Replace("$expander_node", plusData).Replace("$contents_style", "display:none");
				}
				
				ret = ret.Replace("$contents", html);
				return ret;
			}
		}
		
		/// <summary>
		/// A label plus an optional value. ValuePre is only rendered when Value is also set.
		/// </summary>
		struct Line
		{
			public string Text, ValuePre, Value;
			
			public Line(string text)
			{
				this.Text = text;
				this.ValuePre = null;
				this.Value = null;
			}
			
			public Line(string text, string value)
			{
				this.Text = text;
				this.ValuePre = null;
				this.Value = value;
			}

			public Line(string text, string valuePre, string value)
			{
				this.Text = text;
				this.ValuePre = valuePre;
				this.Value = value;
			}
			
			/// <summary>
			/// Renders as Text followed by a value span, which is positioned by the value CSS
			/// class. With Value null, only Text (optionally wrapped in textClass) is returned.
			/// </summary>
			public string MakeStringFromLine(string textClass = null)
			{
				string lineText = string.Empty;
				if (textClass == null)
				{
					lineText = Text;
				}
				else
				{
					lineText = "<span class='" + textClass + "'>" + Text + "</span>";
				}
				
				if (Value != null)
				{
					lineText += "<span class='value'>";
					if (ValuePre != null)
					{
						lineText += "<span class='value-pre'>" + ValuePre + "</span>";
					}
					lineText += Value + "</span>";
				}
				
				return lineText;
			}
		}
		
		/// <summary>
		/// Cursor into the tree. It is null until InitRootSection runs, so StartSection or AddLine
		/// before that would throw NullReferenceException.
		/// </summary>
		Section current;
		
		/// <summary>
		/// Roots are created open so that each breakdown's top level is visible when the page
		/// loads. They have no parent, which is what stops EndSection.
		/// </summary>
		void InitRootSection(Line rootLine)
		{
			this.current = new Section(null, rootLine, true);
			allContents.Add(current);
		}
		
		/// <summary>
		/// The new section is attached to the current one and then becomes current, so later lines
		/// and sections nest inside it until EndSection.
		/// </summary>
		void StartSection(Line line)
		{
			Section newSection = new Section(current, line);
			
			current.AddSection(newSection);
			
			current = newSection;
		}
		
		/// <summary>
		/// Stops at a root, so an extra EndSection leaves the cursor on the root instead of setting
		/// it to null.
		/// </summary>
		void EndSection()
		{
			if (current.Parent != null)
			{
				current = current.Parent;
			}
		}
		
		void AddLine(Line line)
		{
			current.AddLine(line);
		}
		
		void AddSection(Section section)
		{
			current.AddSection(section);
		}
		
		/// <summary>
		/// Root sections in creation order; ProduceFile concatenates their HTML in this order.
		/// </summary>
		List<Section> allContents = new List<Section>();

		/// <summary>
		/// Tries up to ten names under temporaryCachePath, stamped MM-dd-yyyy_HH-mm from now. The
		/// first try has no suffix, later tries add "_0", "_1" and so on. Returns null when every
		/// tried name exists.
		/// </summary>
		string GetTempFilename(DateTime now)
		{
			string append = string.Empty;
			for (int i = 0; i < 10; ++i)
			{
				string dateTimeString = string.Format("{0:d2}-{1:d2}-{2:d4}_{3:d2}-{4:d2}", now.Month, now.Day, now.Year, now.Hour, now.Minute);
				string filename = UnityEngine.Application.temporaryCachePath + "/Breakdown_U" + GameSettings.UserID + "_" + dateTimeString + append + ".html";
				if (!File.Exists(filename))
				{
					return filename;
				}
				
				append = "_" + i;
			}
			return null;
		}
		
		/// <summary>
		/// Fills breakdownTemplate with the title, the serialised roots, the suffix table and the
		/// expander markup, then writes the page and opens it when a free file name was found.
		/// </summary>
		void ProduceFile()
		{
			DateTime now = DateTime.Now;

			string title = "DPS Breakdown of User " + GameSettings.UserID + ", Lvl " + activeCampaign.CurrentAreaLevel + " of " + activeCampaign.CurrentObjective.Name + " (" + activeCampaign.CurrentObjective.CampaignDef.Name + ") " + now.ToLongDateString() + " " + now.ToLongTimeString();

			string contents = string.Empty;
			
			foreach (Section s in allContents)
			{
				contents += s.GetHTML();
			}
			
			string html = breakdownTemplate.Replace("$contents", contents).Replace("$header", title);

			string filename = GetTempFilename(now);			
			// One column per entry in Utils.symbols, with the i-th symbol paired with
			// 10^((i+1)*3): the first column shows 10^3, the second 10^6.
			string suffixTable = "<table class='suffix-table'><tr>";
			foreach (string symbol in Utils.symbols)
			{
				suffixTable += "<td>" + symbol + "</td>";
			}
			suffixTable += "</tr><tr>";
			for (int i = 0; i < Utils.symbols.Length; ++i)
			{
				suffixTable += "<td>10<sup>" + ((i+1) * 3) + "</sup></td>";
			}
			suffixTable += "</tr></table>";
			
			html = html.Replace("$suffix_table", suffixTable);
			// The script's toggle placeholders get the same markup that Section.GetHTML uses, so
			// clicking a node in the browser shows the same glyphs as the initial state.
			html = html.Replace("$plus_data", plusData).Replace("$minus_data", minusData);
		
			// When no free name was found, nothing is written or opened.
			if (filename != null)
			{
				html = html.Replace("$file_name", System.IO.Path.GetFileName(filename));
				UnityEngine.Debug.Log("Breakdown: " + filename);
				File.WriteAllText(filename, html);
				Application.OpenURL(filename);
			}
		}
		
		/// <summary>
		/// The query recipe for a section: which collection, which groups and which starting value.
		/// </summary>
		class EffectSection
		{
			public EffectCollection Owner;
			public List<EffectApplicationGroup> Groups;
			public double InitialValue;
		}
		
		/// <summary>
		/// One display category. A null Filter accepts every source of type T, and an empty
		/// SubSections list ends the recursion in GetDisplaySections.
		/// </summary>
		class DisplaySection<T>
		{
			public string Name;
			public SourceNamer<T> SourceName;
			public SourceFilter<T> Filter;
			public List<DisplaySection<T>> SubSections = new List<DisplaySection<T>>();
		}
		
		/// <summary>
		/// Turns a title and a number into a Line; chosen per GroupType.
		/// </summary>
		delegate Line ValueDisplayer(string text, double value);
		
		/// <summary>
		/// Chooses the line format: multiplier, pooled additive groups (shown as add lines with the
		/// base removed), plain add, or flat added DPS.
		/// </summary>
		enum GroupType
		{
			Mult_Mult,
			Mult_MultAddGroups,
			Mult_Add,
			AddDPS,
		}
		
		/// <summary>
		/// The page shell. $header, $contents, $suffix_table, $file_name, $plus_data and
		/// $minus_data are replaced by ProduceFile. The script toggles sections and keeps the
		/// suffix bar and calculator positioned while scrolling. Every 200 ms it re-evaluates the
		/// calculator input after turning suffix symbols into exponents, so 5K becomes 5e3; the
		/// case-sensitive pass runs before the case-insensitive one.
		/// </summary>
		static readonly string breakdownTemplate = @"
<html>
<head>
<title>$header</title>
<style>
.expander-node {
    cursor: pointer;
    cursor: hand;    
    float: left;
    width: 20px;
    line-height: 100%;
}
.expander-node div {
    border-right: 1px solid black;
    border-bottom: 1px solid grey;
    text-align: center;
    background-color: white;
    height: 19px;
}
.expander {
    border-bottom: 1px solid grey;
}
.expander-title {
    margin-left: 25px;
}
.contents {
    margin-top: 4px;
    margin-left: 15px;
}
.section {
    border: 1px solid black;
    margin: 5px;    
}
.dps {
    color: blue;
}
.dps-big {
    font-weight:bold;
    font-size:15pt;
}
.mod {
    color: green;
}
.add {
    color: #219686;
}
.add-dps {
    color: yellow;
}
.value {
    position: absolute;
    left: 400px;
    font-family: monospace;
}
.value-pre {
    position: absolute;
    left: -200px;
    width: 200px;
    text-align: right;
    font-family: monospace;
}
.text-contents {
    padding-left: 31px;
}
.portrait {
    vertical-align: bottom;
}
.suffix {
    width: 100%;
    padding: 10px;
    box-sizing: border-box;
    background-color: #dddddd;
    position: fixed;
    top: 65px;
    left: 0px;
    z-index: 999;
}
.suffix-table, .suffix-table tr, .suffix-table td {
    border: 1px solid black;
    border-collapse: collapse;
    padding: 4px;
    position: relative;
}
.calculator {
    width: 100%;
    padding: 10px;
    box-sizing: border-box;
    background-color: #dddddd;
    z-index: 999;
    position: fixed;
    left: 0px;
    height: 60px;
}
.calculator-pos {
    position: relative;
    height: 60px;
}
.calculator-eval {
    width: 500px;
    background-color: white;
    border: 1px solid #aaaaaa;
}
</style>
<script>

function moveValues(pos)
{
    var elements = document.querySelectorAll('.value');
    for (var i = 0; i < elements.length; i++)
    {
		elements[i].style.left = pos + 'px';
    }
}

function showHide(node)
{
    var section = node.parentElement.parentElement;
	var contents = section.children[1];
	if (contents.style.display != 'none')
	{
		contents.style.display = 'none';
		node.innerHTML = '$plus_data';
	}
	else
	{
		contents.style.display = 'block';
		node.innerHTML = '$minus_data';
	}
    layoutCalculator();
}

var suffix;
var suffixTable;
window.onload = function()
{
    calculatorRes = document.getElementById('calculator-res');
    calculatorEval = document.getElementById('calculator-eval');
    setInterval(doExpression, 200);

    calculator = document.getElementById('calculator');
    calculatorPos = document.getElementById('calculator-pos');

    suffix = document.getElementById('suffix');
    suffixTable = document.querySelector('.suffix-table');
    window.addEventListener('scroll', function(e)
    {
        layoutSuffix();        
        layoutCalculator();
    });

    layoutSuffix();
    layoutCalculator();
}

var symbols = ['K', 'M', 'B', 't', 'q', 'Q', 's', 'S', 'o', 'n', 'd', 'U', 'D', 'T', 'Qt', 'Qd', 'Sd', 'St', 'O', 'N', 'v', 'c' ];
function replaceSymbols(expr, caseSensitive)
{
	for (var i = 0; i < symbols.length; i++)
	{
		var reg = new RegExp('([^a-z]|^)' + symbols[i] + '(?![a-z])', caseSensitive ? 'g' : 'gi');
		var val = 'e' + ((i + 1) * 3);
		
		var m;
		while (m = reg.exec(expr))
		{
			expr = expr.substring(0, m.index + m[0].length - symbols[i].length) + val + expr.substring(m.index + m[0].length);
		}		
	}
	return expr;
}
function fixExpression(expr)
{
	expr = replaceSymbols(replaceSymbols(expr, true), false);
	return expr;
}

var calculatorEval;
var calculatorRes;
var lastExpression = '';
function doExpression()
{
    if (calculatorEval.value != lastExpression)
    {
		var result = '';
		if (calculatorEval.value == '')
		{		
			calculatorRes.innerHTML = '';
            calculatorEval.style['background-color'] = 'white';		
			return;
		}
		
		var expr = fixExpression(calculatorEval.value);		
		
		result = undefined;
		try {
			result = eval(expr);
		} catch (e) { }
        
        if (result != undefined)
        {            
			calculatorRes.innerHTML = FormatBigNumber(result) + '  (' + result + ')';
            calculatorEval.style['background-color'] = 'white';
        }
        else
        {
            calculatorEval.style['background-color'] = 'pink';
        }
        lastExpression = calculatorEval.value;
    }
}

function FormatBigNumber(number)
{
	if (number < 0) return '-' + FormatBigNumber(Math.abs(number));

	var isWholeNumber = (Math.floor(number) == number);

	if (number < 1000)
	{
		if (isWholeNumber)
		{
			return Math.round(number).toString();
		}
		else
		{
			var decimalPlaces = (number >= 100) ? 1 : 2; // Below 100, show two decimal places. Above, only one.
			var roundMult = Math.pow(10, decimalPlaces);
			var bigRounded = Math.round(number * roundMult);
			
			// This check may be subject to imprecision?
			if (bigRounded / roundMult == Math.round(number))
			{
				// Not a whole number, but the decimal places aren't worth showing
				return Math.round(number).toString();
			}
			else
			{
				var str = bigRounded.toString();
				return str.substr(0, str.length - decimalPlaces) + '.' + str.substr(str.length - decimalPlaces);
			}
		}
	}
	
	// Determine which symbol to use
	var power = Math.floor(Math.log(number) / Math.log(1000));
	var index = Math.min(power-1, symbols.length-1);
	var amount = number / Math.pow(1000, index+1);
	var symbol = (index >= 0 && index < symbols.length) ? symbols[index] : '';
	
	// If it's too big for a symbol (or if we just WANT to)
	if (amount >= 1000)
	{
		// scientific notation
		var power = Math.floor(Math.log(number) / Math.log(10));
		var num = number / Math.pow(10, power);
		if (num == 10) {
			num = 1;
			power += 1;
		}
		var numString = '' + num;
		numString = numString.substr(0, Math.min(4, numString.length));
		return numString + 'e' + power;
		
	} 
	else 
	{
		// Format with the symbol
		// determine number of whole digits (will dictate how many decimals we show)
		var whole = Math.floor(amount);
		var amount_str = '' + whole;
		
		var decimalDivider = 100/Math.pow(10,amount_str.length-1);
		
		//round to nearest decimal place
		amount = Math.floor(amount*decimalDivider)/decimalDivider;
		
		var amountString = '' + amount;
		
		var noDecimal = amountString.replace('.','');
		if (noDecimal.length == 2) 
		{
			if (amountString.indexOf('.') != -1) amountString += '0';
			else amountString += '.0';
		}
		else if (noDecimal.length == 1) amountString += '.00';
		
		return amountString+symbol; // concat symbol
	}
}

var calculator;
var calculatorPos;
function layoutCalculator()
{    
    var calculatorRect = calculator.getBoundingClientRect();
    
    var calculatorPosRect = calculatorPos.getBoundingClientRect();

    if (calculatorPosRect.bottom > window.innerHeight)
    {
		calculator.style.bottom = '0px';
		calculator.style.top = 'auto';
    }
    else
    {
		calculator.style.bottom = 'auto';
		calculator.style.top = Math.max(100, calculatorPosRect.top) + 'px';
    }
}
function layoutSuffix()
{
    suffix.style.top = Math.max(0, 65 - window.scrollY);
	suffixTable.style.left = -window.scrollX + 'px';
}
</script>
</head>

<body style='background-color: #cccccc; font-family: arial, sans-serif; margin:0px;min-width:900px;white-space:nowrap' onresize='javascript:void(layoutCalculator())'>
<div style='margin:5px; height:150px'>
<div style='padding-bottom:10px'>
<a href='$file_name' download>Save</a>
</div>
<div style='padding-bottom:10px'>
$header
</div>
</div>
<div class='suffix' id='suffix'>
$suffix_table
</div>
<div style='margin:5px'>
$contents
</div>
<div class='calculator-pos' id='calculator-pos'>
<div class='calculator' id='calculator'>
<input type='text' placeholder='Expression Here' class='calculator-eval' id='calculator-eval'> =
<div id='calculator-res' style='padding-top:6px'></div>
</div>
</div>
</body>
</html>
";
		
		/// <summary>
		/// Markup for one section, filled by Section.GetHTML. The script's showHide walks from the
		/// expander node to the section div and takes children[1] as the contents, so the expander
		/// div must stay first and the contents div second.
		/// </summary>
		static readonly string sectionTemplate = @"
<div class='section'>

    <div class='expander'>
        <div onClick='javascript:void(showHide(this))' class='expander-node'>$expander_node</div>
        <div class='expander-title'>
        $title
        </div>
    </div>

    <div class='contents' style='$contents_style'>
    $contents
    </div>

</div>
";

		/// <summary>
		/// Expander glyphs, shared by the C# renderer and the page script so both show the same
		/// markup.
		/// </summary>
		static readonly string plusData = "<div>+</div>";
		static readonly string minusData = "<div>-</div>";
	}
}
