/*
 * Turns Unity's primary mouse button and cursor position into engine input events once per frame.
 * Update divides the raw position by the camera scale, flips y against the camera resolution into
 * the static MousePos, and refreshes a flick velocity estimate through UpdateMouseVelocity. It
 * then fires the global handlers and the per-Drawable events on the top Drawable under the cursor.
 * Press and release are found by comparing the button against buttonPressed from the previous
 * frame, so that flag is written only after every check that needs the old value. SetCamera must
 * run before the first Update, because Update reads the camera's scale and resolution.
 */
namespace Engine.Core
{
	using System;
	using UnityEngine;

	public class MouseUpdater
	{
		public delegate void MouseEventHandler(Vector2 e);

		/// <summary>
		/// Largest distance between press and release positions that still counts as a click;
		/// SetCamera raises it to 30 on high-density displays.
		/// </summary>
		public float ClickThreshold = 15f;

		// Magical singleton stuff
		private static volatile MouseUpdater _instance;
		/// <summary>
		/// Guards the lazy creation in Instance so two threads cannot each build an instance.
		/// </summary>
		private static object _lock = new object();

		private Engine.Display.OrthoCamera camera;

		/// <summary>
		/// Shared by all code that reads it; y grows downward from the top of the camera
		/// resolution.
		/// </summary>
		public static Vector2 MousePos = new Vector2();

		/// <summary>
		/// Stored before the y flip, so on release it is compared with the unflipped mouseX and
		/// mouseY.
		/// </summary>
		private Vector2 mouseDownPos = new Vector2();

		private Engine.Display.Drawable lastClicked;

		private Engine.Display.Drawable mouseDownObject;
		private Engine.Display.Drawable mouseOverObject;

		private float mouseDownTime;
		private float accelWindowTimer;
		private float accelWindowTime = 0.05f;
		private Vector2 dragAccel = new Vector2();

		private Vector2 dragStartPos = new Vector2();

		public event MouseEventHandler MouseMove;

		public event MouseEventHandler MouseUp;

		public event MouseEventHandler MouseDown;

		public event MouseEventHandler MouseFlick;

		public Engine.Display.Drawable lastTarget;

		private MouseUpdater()
		{
		}

		public bool IsMobile
		{
			get
			{
				return Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android;
			}
		}

		public static MouseUpdater Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_lock)
					{
						if (_instance == null)
						{
							_instance = new MouseUpdater();
						}
					}
				}

				return _instance;
			}
		}

		public void SetCamera(Engine.Display.OrthoCamera camera)
		{
			if (Display.HighDensityDisplay)
				ClickThreshold = 30;

			this.camera = camera;
		}

		/// <summary>
		/// Button state seen by the previous Update: not set but held means a press this frame, set
		/// but not held means a release.
		/// </summary>
		bool buttonPressed;

		public float MouseVelocity
		{
			get
			{ return mouseVelocity; }
		}

		public Vector2 MouseVelocityVec
		{
			get
			{ return mouseVelocityVec; }
		}

		/// <summary>
		/// flickDistance is the straight-line travel since the press, and it keeps its last
		/// in-window value after the window closes.
		/// </summary>
		float mouseVelocity,  flickDistance;
		Vector2 mouseVelocityStartPos = new Vector2(0, 0);
		Vector2 mouseVelocityVec = new Vector2(0, 0);
		float mouseVelocityWindowTimer;
		float mouseVelocityWindowTime = 0.5f;
		Vector2 lastFrameMousePos = new Vector2(0, 0);

		public float lastHugeDelta = 0.0f;

		/// <summary>
		/// Estimates drag speed as displacement since the press divided by the time since the
		/// press, for the first half second only; after that both velocity values read zero.
		/// Example: 100 units to the right after 0.2 s gives mouseVelocityVec (500, 0) and
		/// mouseVelocity 500.
		/// </summary>
		public void UpdateMouseVelocity(float timeElapsed)
		{
			if (!buttonPressed && Input.GetMouseButton(0))
			{
				mouseVelocityWindowTimer = 0;
				mouseVelocityStartPos.x = MousePos.x;
				mouseVelocityStartPos.y = MousePos.y;
				mouseVelocity = 0;
				mouseVelocityVec.x = 0;
				mouseVelocityVec.y = 0;
				flickDistance = 0;
			}

			mouseVelocityWindowTimer += timeElapsed;
			if (mouseVelocityWindowTimer < mouseVelocityWindowTime)
			{
				// The y term is reversed, so upward screen motion gives a positive y velocity even
				// though MousePos.y grows downward.
				Vector2 delta = new Vector2(MousePos.x - mouseVelocityStartPos.x, mouseVelocityStartPos.y - MousePos.y);
				flickDistance = delta.magnitude;
				mouseVelocity = flickDistance / mouseVelocityWindowTimer;
				mouseVelocityVec.x = delta.x / mouseVelocityWindowTimer;
				mouseVelocityVec.y = delta.y / mouseVelocityWindowTimer;
			}
			else
			{
				mouseVelocity = 0;
				mouseVelocityVec.x = mouseVelocityVec.y = 0;
			}
			lastFrameMousePos.x = MousePos.x;
			lastFrameMousePos.y = MousePos.y;
		}

		public void Update(float timeElapsed)
		{
			float scale = camera.scale;
			float mouseX = Input.mousePosition.x / scale;
			float mouseY = Input.mousePosition.y / scale;
			// Compares integer-truncated positions, so movement within one whole unit does not
			// count as a move.
			bool moved = ((int)mouseX) != ((int)MousePos.x) || ((int)(camera.resolution.y - mouseY) != ((int)MousePos.y));
		
			MousePos.x = mouseX;
			MousePos.y = camera.resolution.y - mouseY;			
			// Must run before buttonPressed is updated below, because it detects the press by
			// reading the old value.
			UpdateMouseVelocity(timeElapsed);

			bool mouseDown = !buttonPressed && Input.GetMouseButton(0);
			bool mouseUp = buttonPressed && !Input.GetMouseButton(0);

			if (moved || mouseDown || mouseUp)
			{
				if (MousePreUpdate != null)
				{
					MousePreUpdate(MousePos);
				}
			}
			else if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android)
			{
				// On phones, a frame with no move, press or release stops here and skips
				// hit-testing and hover handling; on other platforms every frame goes on.
				return;
			}

			if (moved && this.MouseMove != null)
			{
				MouseMove.Invoke(MousePos);
			}

			if (mouseDown && this.MouseDown != null)
			{
				MouseDown.Invoke(MousePos);
			}

			if (mouseUp && this.MouseUp != null)
			{
				MouseUp.Invoke(MousePos);
			}

			// save mouse down position
			if (!buttonPressed && Input.GetMouseButton(0))
			{
				mouseDownPos.x = mouseX;
				mouseDownPos.y = mouseY;
			}

			// trigger the flick event
			if (buttonPressed && !Input.GetMouseButton(0))
			{
				// The flick fires at release only if more than 50 units were travelled inside the
				// velocity window, and it passes the velocity rather than the position.
				if (flickDistance > 50 && this.MouseFlick != null)
				{
					MouseFlick.Invoke(mouseVelocityVec);
				}
			}

			// From here on, code reads the button directly and uses mouseDownObject, because the
			// press and release edges are no longer visible.
			buttonPressed = Input.GetMouseButton(0);

			mouseDownTime += Time.deltaTime;
			accelWindowTimer += Time.deltaTime;
          
			Engine.Display.Drawable mouseTarget = null;

			// The hit test uses the unflipped mouseY, not MousePos.y.
			mouseTarget = Engine.Display.Drawable.Root.GetTopDrawableUnderCoord((int)mouseX, (int)mouseY);

			// mouse down
			if (Input.GetMouseButton(0))
			{
				// The first frame of a hold that finds a target claims it, even if the press began
				// over empty space and the cursor moved onto the target later.
				if (mouseTarget != null && mouseDownObject == null)
				{
					mouseDownObject = mouseTarget;
					Debug.Log("Mouse Down on" + mouseTarget.GetGameObjectName());

					if (mouseTarget.Events != null)
					{
						mouseTarget.Events.FireMouseDown();
					}
				}
			}
			else if (mouseDownObject != null) // mouse up
			{
				if (mouseTarget != null && mouseTarget.Events != null)
				{
					mouseTarget.Events.FireMouseUp();
				}

				// Example: a press at (100, 200) and a release at (110, 195) give a magnitude of
				// about 11.2, which is under the default 15, so the release can count as a click.
				Vector2 delta = new Vector2(mouseX - mouseDownPos.x, mouseY - mouseDownPos.y);

				// A flick takes precedence, so a long fast drag is never also reported as a click.
				if (flickDistance > 50)
				{
					if (mouseTarget != null && mouseTarget.Events != null)
					{
						mouseTarget.Events.FireMouseFlick(mouseVelocityVec);
					}
				}
				else if (delta.magnitude < ClickThreshold && mouseTarget != null)
				{
					// A click needs the release to land on the same object that got the press,
					// with less than ClickThreshold units of total travel.
					if (mouseTarget == mouseDownObject)
					{
						if (mouseTarget.Events != null)
						{
							mouseTarget.Events.FireMouseClick();
						}

						// This is to allow containers to tap the parents. Useful for when we want to just tap on the item list
						// in the scroll selection instead of the entire selection (including title)
						for (Engine.Display.Drawable t = mouseTarget; t != null; t = t.Parent)
						{
							// The walk starts at the target itself, so the target gets both
							// FireMouseClick and FireContainerMouseClick, then each ancestor up
							// the Parent chain gets the container click.
							if (t.Events != null)
							{
								t.Events.FireContainerMouseClick();
							}
						}
					}
				}

				// Cleared on every release, whatever is under the cursor, so the next press can
				// claim a new object.
				mouseDownObject = null;
			}

			if (mouseOverObject != null && mouseTarget != mouseOverObject)
			{
				// The exit fires both when the cursor moves to another Drawable and when nothing
				// is under it.
				Engine.Display.Drawable r = mouseOverObject;

				mouseOverObject = null;

				if (r.Events != null)
				{
					r.Events.FireMouseExit();
				}
			}

			// On phones mouseOverObject is never set, so neither hover nor exit events fire there.
			if (mouseTarget != null && mouseTarget != mouseOverObject && !IsMobile)
			{
				mouseOverObject = mouseTarget;

				if (mouseTarget.Events != null)
				{
					mouseTarget.Events.FireMouseOver();
				}
			}

			lastTarget = mouseTarget;
		}

		/// <summary>
		/// Runs before the other handlers, and only on frames with a move, press or release.
		/// </summary>
		public System.Action<Vector2> MousePreUpdate;
	}
}
