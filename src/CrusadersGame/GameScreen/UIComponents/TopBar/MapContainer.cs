/*
 * Draws one map page: five area nodes, a boss icon on the last node and a bouncing arrow over the
 * current area. Init loads the graphic for the area's map, then labels, enables and places the
 * nodes for the block of five levels containing that area. Pressing a node switches the active
 * area through the game controller and raises AreaSelected. Flicks on the map graphic are passed
 * on through MouseFlick.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Engine.Display;
using Engine.Core;
using Engine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.User;

namespace CrusadersGame.GameScreen.UIComponents.TopBar {
	class MapContainer : Drawable {
		public Action<int> AreaSelected;

		private CrusadersGameController gameController;
		private MapDef mapDef;
		private AreaLevel areaLevel;
		private Drawable map = new Drawable();
		private Drawable mapName = new Drawable();
		private Drawable bossAreaIcon = new Drawable("Cape_Back_SkullShield");
		private Drawable currentAreaArrow = new Drawable("NextAreaArrow");
		private List<DrawableButton> nodes = new List<DrawableButton>();
		private List<Drawable> nodeID = new List<Drawable>();
		private int mapWidth = 200;
		private int mapHeight = 120;
		private Vector2 currentNodeLocation;
		private float arrowBounceStartPos;
		private SimpleTween arrowBounce = new SimpleTween();
		private string titleFont = "Grobold14";
		private string nodeFont = "Verdana9";
		private int scale = 1;
		private bool areaArrowVisible;

		private int currentLevel;
		private int firstMapNodeLevel;

		internal Action<Drawable, Vector2> MouseFlick;

		public MapContainer(  CrusadersGameController gameController, bool showMapName = true, string nodeIcon = "MapNodeUI", string areaArrowIcon = "NextAreaArrow", string bossIcon = "Cape_Back_SkullShield", int scale = 1) {

			this.scale = scale;
			this.gameController = gameController;


			addChild(map);
			// The placeholder box uses the unscaled 200 by 120 size; mapWidth and mapHeight are
			// scaled just after.
			map.GetSprite().SetAsBox(mapWidth, mapHeight, Color.blue, Color.red);

			// These replace the drawables from the field initializers, so the icon names passed to
			// the constructor take effect.
			currentAreaArrow = new Drawable(areaArrowIcon);
			bossAreaIcon = new Drawable(bossIcon);

			mapWidth *= scale;
			mapHeight *= scale;
			if (scale > 1) {
				titleFont = "Grobold20";
				nodeFont = "Verdana16";
			}

			for (int i = 0; i < 5; i++) {
				DrawableButton node = new DrawableButton(nodeIcon, string.Empty);
				addChild(node);
				nodes.Add(node);
				// Routed through a method so each click handler captures its own index. A lambda
				// written here would share the single loop variable i.
				AddNodeClickClosure(node, i);

				Drawable nodeIDText = new Drawable();
				nodeIDText.MouseEnabled = false;
				addChild(nodeIDText);
				nodeID.Add(nodeIDText);
			}

			if (showMapName) {
				addChild(mapName);
			}
			addChild(bossAreaIcon);


			map.Events.MouseFlick += Flicked;
		}

		public Drawable Map {
			get { return map; }
			set { map = value; }
		}

		public Vector2 CurrentAreaPosition {
			get {
				return currentNodeLocation;
			}
		}

		public int MapWidth {
			get {
				return mapWidth;
			}
		}

		public int MapHeight {
			get {
				return mapHeight;
			}
		}

		private void Flicked(Drawable e, Vector2 velocity) {
			if (MouseFlick != null) {
				MouseFlick(e, velocity);
			}
		}

		public void Init(AreaLevel areaLevel, int currentLevel, int highestAvailableArea) {
			this.currentLevel = currentLevel;
			this.areaLevel = areaLevel;
			mapDef = CrusadersGameDataSet.Instance.GetMapDefByID(areaLevel.AreaDef.MapID);

			// Read by index up to nodes.Count, so the map must define at least five node
			// locations.
			List<Vector2> locations = mapDef.MapNodes;

			map.LoadFromGraphicID(mapDef.GraphicID, mapWidth, mapHeight);
			map.ScaleX = scale;
			map.ScaleY = scale;
			// Start of the five-level block: Level 7 gives (6 / 5) * 5 + 1 = 6, for nodes 6 to 10;
			// Level 5 gives 1, for nodes 1 to 5.
			firstMapNodeLevel = (((areaLevel.Level-1) / 5) * 5) + 1;
			for (int i = 0; i < nodes.Count; i++) {
				nodes[i].X = locations[i].x * scale;
				nodes[i].Y = locations[i].y * scale;
				// Levels above highestAvailableArea get no label and a disabled node.
				nodeID[i].SetText( (firstMapNodeLevel + i) > highestAvailableArea ? string.Empty : (firstMapNodeLevel + i) + string.Empty, nodeFont);
				nodeID[i].X = locations[i].x * scale - nodeID[i].TextWidth / 2 - 1;
				nodeID[i].Y = locations[i].y * scale - nodeID[i].TextHeight / 2;
				nodes[i].Enabled = (firstMapNodeLevel + i) <= highestAvailableArea;
			}

			// The arrow shows only when currentLevel falls inside this block, e.g. level 8 in the
			// block starting at 6 uses node index 2.
			if (firstMapNodeLevel <= currentLevel && (firstMapNodeLevel + 5) > currentLevel ) {
				int nodeIndex = currentLevel - firstMapNodeLevel;
				// Stored without the scale factor, unlike the positions of the drawables.
				currentNodeLocation = locations[nodeIndex];
				areaArrowVisible = true;
				// Removing the arrow first keeps a single copy, added as the topmost child.
				removeChild(currentAreaArrow);
				addChild(currentAreaArrow);
				currentAreaArrow.X = locations[nodeIndex].x * scale - currentAreaArrow.Width / 2 - 2;
				currentAreaArrow.Y = locations[nodeIndex].y * scale - currentAreaArrow.Height - (nodes[nodeIndex].Height / 2);
				// A multiple of five is the block's last node, where the boss icon sits, so the
				// arrow is raised above that icon.
				if (currentLevel % 5 == 0) {
					currentAreaArrow.Y -= bossAreaIcon.Height;
				}
			} else {
				areaArrowVisible = false;
				removeChild(currentAreaArrow);
			}

			mapName.SetText(mapDef.Name, titleFont);
			mapName.X = (mapWidth - mapName.TextWidth) / 2;
			mapName.Y = 2;

			bossAreaIcon.X = nodes[nodes.Count - 1].X - bossAreaIcon.Width * 0.5f;
			bossAreaIcon.Y = nodes[nodes.Count - 1].Y - nodes[nodes.Count - 1].Height - 8;

			if (areaArrowVisible) {
				arrowBounceStartPos = currentAreaArrow.Y;
				ArrowBounce();
			} else if (arrowBounce != null) {
				arrowBounce.Stop();
			}
		}

		private void AddNodeClickClosure(DrawableButton node, int index) {
			node.OnClick = () => {
				NodePressed(node, index);
			};
		}


		private void NodePressed(DrawableButton node, int index) {
			int level = firstMapNodeLevel + index;
			// Pressing the current area changes nothing, but auto progress is still turned off
			// below.
			if (currentLevel != level) {
				gameController.SetActiveAreaByID(level);
				if (AreaSelected != null) {
					AreaSelected(level);
				}
			}

			UserOptions.AutoProgress = false;
		}


		public void ArrowBounce() {
			// v runs from 0 to 2π over 1.5 seconds, so the arrow stays within 2 pixels either side
			// of arrowBounceStartPos, starting at +2. OnFinish restarts the tween, and removing
			// before adding keeps one handler.
			arrowBounce.Init(v => {
				currentAreaArrow.Y = ((float)(Math.Cos(v) * 2)) + arrowBounceStartPos;
			}, SimpleTween.EaseLinear, 0, (float)(Math.PI * 2), 1.5f);
			arrowBounce.OnFinish -= ArrowBounce;
			arrowBounce.OnFinish += ArrowBounce;
		}

		public void SetAllMasked() {
			Masked = true;
		}

		public void UnmaskAll() {
			Masked = false;
		}
	}
}
