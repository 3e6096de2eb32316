/*
 * A test screen that builds a menu-style layout of bars, logo, buttons and status text, and also
 * hosts standalone rendering experiments: animated bounds boxes, a pulsing box, pooled recycling
 * scroll panes, a reparented alpha clip, hero and pet grids and a filter cache test. The
 * constructor creates children, wires button clicks and calls Layout, which places everything from
 * GameSettings screen size and the top and bottom bar heights; Resize reruns Layout. Update
 * advances the scrolling background, redraws bounds boxes and animates the pulsing box each frame.
 * ShowShared subscribes to login changes and BeginHide removes that subscription.
 */
using System.Xml.Linq;
using System.Collections.Generic;

using Engine;

using Engine.Core;
using Engine.GameScreenController;
using Engine.Display;
using Engine.Display.Filters;
using Engine.Dialogs;
using Engine.UserLogin;
using Engine.Utilities;
using Engine.Dialogs.EngineStats;

using UnityEngine;

using CrusadersGame;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.GameScreen.UIComponents.TopBar;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.OpenChest;
using CrusadersGame.Defs;





namespace Engine.TestScreen
{
	public class TestScreen : GameScreen
	{
		/// <summary>
		/// Fills the band between the top and bottom bars; Layout sizes and places it, and GlowTest
		/// and FilterTest attach their drawables to it.
		/// </summary>
		Drawable blueBackground;

		#region UI VARS
		Drawable top = new Drawable("SelectScreen_TopBar");
		Drawable bottom = new Drawable("SelectScreen_BottomBar");
		Drawable logo = new Drawable("LetsPlayLogoLarge");
		Drawable selririo = new Drawable("SelriRioCreatedText");
		Drawable yourGames = new Drawable("YourGamesText");

		DrawableButton optionsButton = new DrawableButton("UI_GenericBlueButton", "Options");
		DrawableButton engineStatsButton = new DrawableButton("UI_GenericBlueButton", "Engine Stats");
		DrawableButton changeLogButton = new DrawableButton("UI_GenericBlueButton", "Change Log");
		
		Drawable internetConnectedText = new Drawable();
		#endregion

		DrawableButton fourButton;
		DrawableButton tanksButton;

		Drawable fbLogin = new Drawable();

		public const bool skeletalHeroes = true;
		/// <summary>
		/// Update animates the pulse only while rect is set; scaleDir is +1 while growing and -1
		/// while shrinking.
		/// </summary>
		private Drawable rect;
		private float scale = 1.0f;
		private float scaleDir = 1.0f;

		/// <summary>
		/// Update resizes this whenever rect is non-null, so rect and wrongScale must be assigned
		/// together.
		/// </summary>
		Drawable wrongScale;

		BottomBar bottomBar;
		
		/// <summary>
		/// Its rows are created and released only through the GetGraphicFileListItem and
		/// ReturnGraphicFileListItem callbacks, which draw on fileListItemPool.
		/// </summary>
		ScrollPaneVHRecycling<GraphicDef, GraphicFileListItem> scrollPane = 
			new ScrollPaneVHRecycling<GraphicDef, GraphicFileListItem>();
		ScrollBar scrollBar = new ScrollBar();

		ScrollPaneVHRecycling<GraphicDef, GraphicFileListItem> scrollPaneHorz = 
			new ScrollPaneVHRecycling<GraphicDef, GraphicFileListItem>();
		ScrollBar scrollBarHorz = new ScrollBar();

		ObjectPool<GraphicFileListItem> fileListItemPool = new ObjectPool<GraphicFileListItem>();
		ObjectPool<GraphicFileListItem> fileListItemPoolHorz = new ObjectPool<GraphicFileListItem>();

		/// <summary>
		/// Parallel lists: Update pairs them by index, so boundsClips needs at least as many
		/// entries as followBounds.
		/// </summary>
		protected List<Drawable> followBounds = new List<Drawable>();
		protected List<Drawable> boundsClips = new List<Drawable>();

		private Drawable parentAlphaClip = new Drawable("UI_BigJeweledChest");
		private Drawable childAlphaClip = new Drawable("UI_BigJeweledChest");

		TopBarBackground b;

		ScrollingBackground areaBG;

		Drawable glow = new Drawable("GlowBox");
		Drawable glowNewTest = new Drawable("GlowBox_Corner");

		Drawable actualBox = new Drawable();

		public TestScreen(Game parentGame, ScreenController screenController)
		{
            this.name = "MenuScreen";
			
			this.screenController = screenController;
			this.parentGame = parentGame;

			blueBackground = new Drawable();
			addChild(blueBackground);

			Drawable text = new Drawable();
			text.SetText("Hält Ihre Verbündeten Waffen scharf, erhöhen ihre Attacke. ???????", "Verdana12", "left", 1f);
			addChild(text);
			text.X = 300;
			text.Y = 300;

			top.NineRect = new Rect(0.1f, 0.1f, 0.9f, 0.9f);
			bottom.NineRect = new Rect(0.1f, 0.1f, 0.9f, 0.9f);

			// The two game buttons get their graphic, label and font through Init; they are not
			// shown until ActivateGames adds them.
			fourButton = new DrawableButton("", "");
			fourButton.Init("GameList_GenericBlueBtn", "Four!", "Grobold14");
			fourButton.X = 50;
			fourButton.Y = 300;

			fourButton.OnClick += ShowFourInARow;

			tanksButton = new DrawableButton("", "");
			tanksButton.Init("GameList_GenericBlueBtn", "Tanks!", "Grobold14");
			tanksButton.X = 200;
			tanksButton.Y = 300;

			tanksButton.OnClick += ShowTanks;

			addChild(optionsButton);
			addChild(engineStatsButton);
			addChild(changeLogButton);

			changeLogButton.OnClick += ShowChangeLog;
			engineStatsButton.OnClick += ShowEngineStats;

			// Layout dereferences blueBackground, so it can only run after blueBackground is
			// created above.
			Layout();

			optionsButton.OnClick += OptionsClicked;

			// The connection state is read once here and never refreshed; Layout only moves the
			// text.
			internetConnectedText.SetText(InternetConnection.ConnectionAvailable() ? "Internet Connected" : "No Internet", "Verdana12", "left", 1.0f);
			internetConnectedText.X = 5;
			internetConnectedText.Y = GameSettings.ScreenHeight - 20;
			addChild(internetConnectedText);

			// Three drawables built from numeric graphic IDs, placed 100 px apart and each started
			// on a different frame.
			Drawable graphicTestDrawable = new Drawable(1152);
			graphicTestDrawable.X = 600;
			graphicTestDrawable.Y = 300;
			graphicTestDrawable.gotoAndPlay(1);
			addChild(graphicTestDrawable);

			graphicTestDrawable = new Drawable(1);
			graphicTestDrawable.X = 700;
			graphicTestDrawable.Y = 300;
			graphicTestDrawable.gotoAndPlay(2);
			addChild(graphicTestDrawable);
			
			graphicTestDrawable = new Drawable(2);
			graphicTestDrawable.X = 800;
			graphicTestDrawable.Y = 300;
			graphicTestDrawable.gotoAndPlay(3);
			addChild(graphicTestDrawable);

			Drawable cancelBtn = new Drawable("FriendsList_CancelBtn");
			addChild(cancelBtn);

			// Starts the three-second reparenting cycle driven by MoveAlphaChild.
			ChildAlphaTest();
		}

		public override void Update(float timeElapsed)
		{
			base.Update(timeElapsed);

			if (areaBG != null)
			{
				areaBG.Update(timeElapsed);
			}

			// Each frame boundsClips[i] becomes a green box matching the bounds of
			// followBounds[i], so it follows that drawable as it moves or scales.
			for (int i = 0; i < followBounds.Count; ++i)
			{
				Rect bounds = followBounds[i].getBounds(true);
				boundsClips[i].GetSprite().SetAsBox((int)bounds.width, (int)bounds.height, Color.green, Color.green);
				boundsClips[i].X = bounds.xMin;
				boundsClips[i].Y = bounds.yMin;

			}

			if (rect != null)
			{
				// At 0.3 per second, scale goes from 1 to 4 in about 10 seconds; at scale 2 the
				// box is 192 by 168. The direction flips only after a limit is crossed, so scale
				// can briefly pass 4 or drop below 1.
				scale += timeElapsed * scaleDir * 0.3f;

				if (scale > 4.0f)
					scaleDir = -1.0f;

				if (scale < 1.0f)
					scaleDir = 1.0f;

				rect.GetSprite().SetAsBox((int)(96 * scale), (int)(84 * scale), Color.green, Color.green);

				wrongScale.Width = (int)(96 * scale);
				wrongScale.Height = (int)(84 * scale);
			}
		}

		const int ITEM_HEIGHT = 21;

		/// <summary>
		/// The usable length is 600 minus two 50 px buttons, so 500; the bar and the pane both get
		/// 500 so the bar's range matches the pane. SetScrollGraphicsHorz reads the first 100 defs,
		/// so GraphicDefs needs at least 100 entries.
		/// </summary>
		public void SetupScrollTest ()
		{
			int containerWidth =  400;
			int containerWidthOld = 600;
			int scrollButtonWidth = 50;
			scrollBarHorz.SetScrollPane (scrollPaneHorz);
			scrollBarHorz.Init ("ScrollButtonUp", "InventoryScrollBG", "InventoryScroller", false, false);
			containerWidth = 600;

			containerWidthOld = 200;
			scrollBarHorz.SetHeight (containerWidth - scrollButtonWidth * 2, 0);
			scrollPaneHorz.Init (containerWidth - scrollButtonWidth * 2, 3, true);

			scrollPaneHorz.UpdateItemPositions();

			SetScrollGraphicsHorz (CrusadersGameDataSet.Instance.GraphicDefs);
			scrollPaneHorz.X = 300;
			scrollPaneHorz.Y = 600;

			addChild (scrollPaneHorz);
		}

		/// <summary>
		/// Clears the pane, then queues one 120 by ITEM_HEIGHT entry per def; views are made only
		/// when the pane calls the get callback.
		/// </summary>
		public void SetScrollGraphics(List<GraphicDef> graphicDefs)
		{
			scrollPane.ClearPane();
			for (int i = 0; i < graphicDefs.Count; i++)
			{
				scrollPane.AddItem(new RecycledScrollItem<GraphicDef, GraphicFileListItem>(graphicDefs[i],
					120, ITEM_HEIGHT,
					GetGraphicFileListItem, ReturnGraphicFileListItem));

			}
		}

		public GraphicFileListItem GetGraphicFileListItem(GraphicDef def)
		{
			GraphicFileListItem t = fileListItemPool.GetNextObject();
			// A null Def means this pooled item has never been initialised, so the flick and touch
			// handlers are attached only once; reused items keep their first subscriptions instead
			// of gaining duplicates.
			if (t.Def == null)
			{
				t.background.Events.MouseFlick += scrollBar.Flicked;
				t.background.Events.MouseDown += scrollBar.BeginTouchScroll;
			}
			t.Init(def);
			t.SetWidth(200);
			return t;
		}

		public void ReturnGraphicFileListItem(Drawable returnItem)
		{
			// The cast requires the returned drawable to be a GraphicFileListItem.
			fileListItemPool.ReturnObject((GraphicFileListItem)returnItem);
		}

		/// <summary>
		/// Always queues exactly 100 entries, each 200 wide, whatever the list length.
		/// </summary>
		public void SetScrollGraphicsHorz(List<GraphicDef> graphicDefs)
		{
			scrollPaneHorz.ClearPane();
			for (int i = 0; i < 100; i++)
			{
				scrollPaneHorz.AddItem(new RecycledScrollItem<GraphicDef, GraphicFileListItem>(graphicDefs[i],
					200, ITEM_HEIGHT,
					GetGraphicFileListItemHorz, ReturnGraphicFileListItemHorz));

			}
		}
		/// <summary>
		/// Same as GetGraphicFileListItem, but tied to the horizontal bar and pool.
		/// </summary>
		public GraphicFileListItem GetGraphicFileListItemHorz(GraphicDef def)
		{
			GraphicFileListItem t = fileListItemPoolHorz.GetNextObject();
			if (t.Def == null)
			{
				t.background.Events.MouseFlick += scrollBarHorz.Flicked;
				t.background.Events.MouseDown += scrollBarHorz.BeginTouchScroll;
			}
			t.Init(def);
			t.SetWidth(200);
			return t;
		}
		public void ReturnGraphicFileListItemHorz(Drawable returnItem)
		{
			fileListItemPoolHorz.ReturnObject((GraphicFileListItem)returnItem);
		}
		
		public void ShowEngineStats()
		{
			DialogManager.Instance.ShowEngineStatsDialog();
		}
		
		public void ShowChangeLog()
		{
		}

		/// <summary>
		/// Each click runs DrawHeroGrid again, adding a new background and hero drawables and
		/// replacing areaBG and b.
		/// </summary>
		public void OptionsClicked()
		{
			DrawHeroGrid ();
			GameDialogs.Instance.ShowPrettyMessageBox("Testing Game Dialogs", "OK", "It Worked!", null, null);
		}
		/// <summary>
		/// Lays out IDs 1183 to 1202 in columns, moving right after any ID divisible by 4; because
		/// 1184 wraps, the first column holds 1183 and 1184, then four per column, and the last
		/// holds 1201 and 1202.
		/// </summary>
		public void DrawPetGrid()
		{
			int xPos = 100;
			int yPos = 180;
			int increment = 100;

			int X = xPos;
			int Y = yPos;

			areaBG = new ScrollingBackground(null);
			areaBG.Init(11);
			addChild(areaBG);

			for (int i = 1183; i < 1203; i ++)
			{
				Drawable d = new Drawable(i);
				d.gotoAndPlay(1);
				d.X = X;
				d.Y = Y;

				Y+= increment;
				if (i % 4 == 0 && i != 0)
				{
					Y = yPos;
					X += increment;
				}

				addChild(d);
			}
		}
		
		/// <summary>
		/// Because i == 0 never wraps, the first column holds heroes 0 to 4 (five), then wraps
		/// after 8, 12 and so on, giving four per column.
		/// </summary>
		public void DrawHeroGrid()
		{
			int xPos = 100;
			int yPos = 180;
			int increment = 100;
			
			int X = xPos;
			int Y = yPos;
			
			areaBG = new ScrollingBackground(null);
            areaBG.Init(11);
            addChild(areaBG);

            List<CrusadersGame.Defs.HeroDef> heroDefs = CrusadersGameDataSet.Instance.HeroDefines;
            Drawable boundsClip;
            for (int i = 0; i < heroDefs.Count; i ++)
            {
                // Each hero gets a 5 by 5 half-transparent black marker placed at the same
                // position.
                boundsClip = new Drawable();
                boundsClip.GetSprite().SetAsBox(5, 5, null, false, new Rect(), Color.black, Color.black);
                boundsClip.Alpha = 0.5f;
                Drawable d = new Drawable(heroDefs[i].Graphic);
                d.SetSequence(0, 0, false);
                d.gotoAndPlay(0);
                d.X = X;
                d.Y = Y;
                Y += increment;
                if (i % 4 == 0 && i != 0)
                {
                    Y = yPos;
                    X += increment;
                }
                addChild(d);
                addChild(boundsClip);
                boundsClip.X = d.X;
                boundsClip.Y = d.Y;
            }
            // b is kept so Resize can resize it later.
            b = new TopBarBackground();
            addChild(b);
            b.SetSize(GameSettings.ScreenWidth, 100);
            Layout();
		}

		public void ShowMessage()
		{
			DialogManager.Instance.ShowMessageBox(
                "Message",
				"Ok", "Cancel", null, null, null);
		}

		public void ActivateGames()
		{
			addChild(fourButton);
			addChild(tanksButton);
		}

		public void DeactivateGames()
		{
			removeChild(fourButton);
		}

		/// <summary>
		/// fbLogin is added only in ShowShared, which also subscribes this handler.
		/// </summary>
		public void UserLogedIn(GameUser user)
		{
			if (user != null)
			{
				fbLogin.X = 15;
				fbLogin.Y = 15;

				ActivateGames();
			}
			else
			{
				DeactivateGames();

				int Width = GameSettings.ScreenWidth;
				int Height = GameSettings.ScreenHeight;

				fbLogin.X = 15;
				fbLogin.Y = 15;
			}
		}

		public void ShowFourInARow()
		{
		}

		public void ShowTanks()
		{
		}

			
		public void MessageBoxText()
		{
			DialogManager.Instance.ShowMessageBox("Hello World!\nFISH!",
				"Ok", "Great",
				null, null, null);
		}
		
		public override void ReShow()
		{
			base.ReShow();
		}
        
		public override void Show()
		{
			base.Show();

		}


		/// <summary>
		/// Calling this twice subscribes UserLogedIn twice, and one BeginHide removes only one of
		/// those subscriptions.
		/// </summary>
		public void ShowShared()
		{
			addChild(fbLogin);
			LoginManager.Instance.LogginChanged += UserLogedIn;
		}

		public override void BeginHide()
		{
			LoginManager.Instance.LogginChanged -= UserLogedIn;

			base.BeginHide();
		}

		/// <summary>
		/// Layout reads GameSettings rather than these arguments and runs before currentScreenWidth
		/// and currentScreenHeight change.
		/// </summary>
		public override void Resize(int width, int height)
		{
			Layout();
			currentScreenWidth = width;
			currentScreenHeight = height;
			if (b != null)
			{
				b.SetSize(width, height);
			}

		}

		/// <summary>
		/// The middle band is screen height minus top and bottom heights: 768 high with a 100 top
		/// and 80 bottom gives 588, starting at y 100.
		/// </summary>
		public void Layout()
		{
			int Width = GameSettings.ScreenWidth;
			int Height = GameSettings.ScreenHeight;

			int bottomHeight = (int)bottom.Height;
			int topHeight = (int)top.Height;
			int middleHeight = Height - (bottomHeight + topHeight);

			// Gradient channels are given as 0 to 255 values divided by 255, since Unity Color
			// takes 0 to 1.
			blueBackground.GetSprite().SetAsBox(Width, middleHeight, null, false, new Rect(), new Color(71.0f / 255.0f, 167.0f / 255.0f, 235.0f / 255.0f), new Color(53.0f / 255.0f, 127.0f / 255.0f, 201.0f / 255.0f));
			blueBackground.Y = topHeight;

			top.X = 0;
			top.Y = 0;
			top.Width = Width;

			bottom.X = 0;
			bottom.Y = Height - bottomHeight;
			bottom.Width = Width;

			logo.X = (int)((Width - logo.Width) / 2);
			logo.Y = (int)((topHeight - logo.Height) / 2);

			yourGames.X = (int)((Width - yourGames.Width) / 2);
			yourGames.Y = topHeight + 10;

			// Shrinks logo and title to 75% only on non-tablet, non-high-density screens narrower
			// than the logo; a 1000 wide logo on an 800 screen is recentred at (800 - 750) / 2 =
			// 25.
			if (Engine.Core.GameSettings.ScreenWidth < logo.Width && !Engine.Core.Display.Tablet && !Engine.Core.Display.HighDensityDisplay)
			{
				float scale = 0.75f;
				logo.ScaleX = scale;
				logo.ScaleY = scale;

				logo.X = (int)((Width - logo.Width * scale) / 2);
				logo.Y = (int)((topHeight - logo.Height * scale) / 2);

				yourGames.ScaleX = 0.75f;
				yourGames.ScaleY = 0.75f;

				yourGames.X = (int)((Width - yourGames.Width * scale) / 2);
				yourGames.Y = topHeight + 10;
			}

			selririo.X = (int)((Width - selririo.Width) / 2);
			selririo.Y = Height - 60;


			// Options sits in the bottom-right corner, with Engine Stats 10 px to its left.
			optionsButton.X = Width - optionsButton.Width;
			optionsButton.Y = Height - optionsButton.Height;

			engineStatsButton.X = optionsButton.X - (engineStatsButton.Width + 10);
			engineStatsButton.Y = optionsButton.Y;

			changeLogButton.X = Width - changeLogButton.Width;

			internetConnectedText.Y = Engine.Core.GameSettings.ScreenHeight - 20;

			if (bottomBar != null)
				bottomBar.Y = Height - bottomBar.Height;
		}

		/// <summary>
		/// Nests three clips, each scaled 0.5 relative to its parent, with alpha 0.7 on the parent
		/// and 0.5 on the grandchild.
		/// </summary>
		public void ChildAlphaTest()
		{
			parentAlphaClip.X = 100;
			parentAlphaClip.Y = 100;
			parentAlphaClip.Alpha = 0.7f;
			addChild(parentAlphaClip);

			parentAlphaClip.addChild(childAlphaClip);
			childAlphaClip.ScaleX = 0.5f;
			childAlphaClip.ScaleY = 0.5f;

			Drawable grandChildClip = new Drawable("UI_BigJeweledChest");
			grandChildClip.Alpha = 0.5f;
			childAlphaClip.addChild(grandChildClip);
			grandChildClip.ScaleX = 0.5f;
			grandChildClip.ScaleY = 0.5f;

			SimpleTimer timer = new SimpleTimer(3.0f, MoveAlphaChild, false);
		}

		/// <summary>
		/// Moves the child between parentAlphaClip and the screen; its position is reset because
		/// coordinates are relative to the new parent (screen 100,100 matches the parent's
		/// position, under the parent it is 0,0). It then schedules itself again, so the move
		/// repeats every three seconds.
		/// </summary>
		public void MoveAlphaChild()
		{
			if (childAlphaClip.Parent == parentAlphaClip)
			{
				addChild(childAlphaClip);
				childAlphaClip.X = 100;
				childAlphaClip.Y = 100;
			}
			else
			{
				parentAlphaClip.addChild(childAlphaClip);
				childAlphaClip.X = 0;
				childAlphaClip.Y = 0;
			}

			SimpleTimer timer = new SimpleTimer(3.0f, MoveAlphaChild, false);
		}

		public void GlowTest()
		{
			Drawable testBox = new Drawable("UI_BigJeweledChest");
			blueBackground.addChild (testBox);
			testBox.X = 100;
			testBox.Y = 100;
		}

		/// <summary>
		/// Steps 75 px right and starts a new row 100 px lower once x passes screen width minus 75;
		/// on an 800 wide screen each row holds ten cards, at x 50 to 725.
		/// </summary>
		public void CardHeroHolderTest()
		{
			float xPos = 50;
			float yPos = 50;

			List<HeroDef> heroDefs = CrusadersGameDataSet.Instance.HeroDefines;

			int itter = 0;
			foreach (HeroDef def in heroDefs)
			{
				CardHeroHolder hero = new CardHeroHolder();
				hero.Init(def.ID);
				addChild(hero);
				hero.X = xPos;
				hero.Y = yPos;

				xPos += 75;

				if (xPos > GameSettings.ScreenWidth - 75)
				{
					xPos = 50;
					yPos += 100;
				}
			}
		}

		/// <summary>
		/// large copies the scale box applies to its contents, so the filtered copy matches the box
		/// size; blur then colorize run in list order, and the result is cached under a key whose
		/// returned name builds filteredDra.
		/// </summary>
		public void FilterTest()
		{
			UniformScaledGraphic box = new UniformScaledGraphic(86, 60);
			box.SetGraphicByID(1388);
			box.Contents.Alpha = 0.5f;
			// Centres the box on (200, 200) using its contents' size.
			box.X = 200 - box.Contents.Width / 2;
			box.Y = 200 - box.Contents.Height / 2;

			Drawable large = new Drawable(1388);
			large.ScaleX = box.Contents.ScaleX;
			large.ScaleY = box.Contents.ScaleY;

			List<Filter> filters = new List<Filter> ();
			FilterBlur blurF = new FilterBlur ();
			blurF.Init (5, 1);

			filters.Add (blurF);

			FilterColorize color = new FilterColorize();

			filters.Add (color);

			string combinedFilter = Filter.ApplyFiltersAndCache (large, filters, "TESTING");
			
			Drawable filteredDra = new Drawable (combinedFilter);
			blueBackground.addChild (filteredDra);
			filteredDra.X = 200;
			filteredDra.Y = 200;

			blueBackground.addChild (box);
		}
	}
}
