using UnityEngine;

namespace Engine.Display
{
	/// <summary>
	/// A graphic with a centred label that calls OnClick when clicked while enabled. The
	/// background graphic is what the mouse hits, so the button's Events are the background's.
	/// Its frames (or sequences) show the normal, hover, disabled and toggled states.
	/// </summary>
	public class DrawableButton : Drawable
	{
		public static readonly string DefaultFont = "Grobold14";
		/// <summary>
		/// Room left on each side of the label when the button is sized to it.
		/// </summary>
		public static readonly int TextPadding = 5;

		public Drawable background = new Drawable();
		/// <summary>
		/// The button graphic drawn additively over the background while the pointer is on it.
		/// </summary>
		public Drawable backgroundHighlight = new Drawable();
		protected Drawable label = new Drawable();

		public ButtonCallback OnClick;

		public int NormalFrame = 0;
		public int HoverFrame = 0;
		public int DisabledFrame = 0;
		/// <summary>
		/// The toggled state is shown by sequence 1 instead of 0.
		/// </summary>
		public bool BySequence;
		/// <summary>
		/// A click flips Toggled; a toggled button shows its hover frame.
		/// </summary>
		public bool IsToggle;
		/// <summary>
		/// A click flips Toggled; a toggled button shows its second sequence.
		/// </summary>
		public bool IsTwoStateToggle;
		/// <summary>
		/// The button is sized to its label when the label is set.
		/// </summary>
		public bool MatchTextSize = true;
		/// <summary>
		/// A label wider than the button is scaled down to fit.
		/// </summary>
		public bool ConstrainText;

		private float textOffsetX;
		private float textOffsetY;
		private int minimumClickRegionSize;
		private bool enabled = true;
		private bool toggled;
		private bool hovered;

		public DrawableButton(string graphicName, string text = "")
		{
			label.MouseEnabled = false;
			backgroundHighlight.MouseEnabled = false;
			backgroundHighlight.GetSprite().Additive = true;
			backgroundHighlight.Visible = false;
			addChild(background);
			addChild(backgroundHighlight);
			addChild(label);

			background.Events.MouseClick += BackgroundClicked;
			background.Events.MouseEnter += BackgroundEnter;
			background.Events.MouseExit += BackgroundExit;
			background.OnGraphicChanged += BackgroundChanged;

			Init(graphicName, text);
		}

		public void Init(string graphicName, string text, string font = null)
		{
			if (!string.IsNullOrEmpty(graphicName))
			{
				background.LoadFromGraphicName(graphicName);
				backgroundHighlight.LoadFromGraphicName(graphicName);
			}
			SetButtonText(text, font ?? DefaultFont);
		}

		public override DrawableEventDispatcher Events
		{
			get { return background.Events; }
		}

		public Drawable Text
		{
			get { return label; }
		}

		public override void SetText(string text, string font = "Verdana12", string align = "left", float spacing = 1.0f)
		{
			SetButtonText(text, font, align, spacing);
		}

		public void SetButtonText(string text, string font, string align = "left", float spacing = 1.0f)
		{
			label.SetText(text ?? string.Empty, font, align, spacing);
			if (MatchTextSize && !string.IsNullOrEmpty(text))
				SetWidth((int)label.TextWidth + TextPadding * 2);
			else
				Layout();
		}

		public float TextOffsetX
		{
			get { return textOffsetX; }
			set
			{
				textOffsetX = value;
				Layout();
			}
		}

		public float TextOffsetY
		{
			get { return textOffsetY; }
			set
			{
				textOffsetY = value;
				Layout();
			}
		}

		public void SetWidth(int width)
		{
			background.Width = width;
			backgroundHighlight.Width = width;
			Layout();
		}

		public void SetHeight(int height)
		{
			background.Height = height;
			backgroundHighlight.Height = height;
			Layout();
		}

		/// <summary>
		/// The background is clickable over at least this many pixels each way, centred on it.
		/// </summary>
		public int MinimumClickRegionSize
		{
			get { return minimumClickRegionSize; }
			set
			{
				minimumClickRegionSize = value;
				Layout();
			}
		}

		public bool Enabled
		{
			get { return enabled; }
			set
			{
				enabled = value;
				ShowState();
			}
		}

		public bool Toggled
		{
			get { return toggled; }
			set
			{
				toggled = value;
				ShowState();
			}
		}

		private void BackgroundClicked(Drawable d)
		{
			if (!enabled)
				return;
			if (IsToggle || IsTwoStateToggle)
				Toggled = !toggled;
			if (OnClick != null)
				OnClick();
		}

		private void BackgroundEnter(Drawable d)
		{
			hovered = true;
			ShowState();
		}

		private void BackgroundExit(Drawable d)
		{
			hovered = false;
			ShowState();
		}

		private void BackgroundChanged(Drawable d)
		{
			ShowState();
			Layout();
		}

		private void ShowState()
		{
			int frame = !enabled ? DisabledFrame : (hovered || (IsToggle && toggled)) ? HoverFrame : NormalFrame;
			if (BySequence)
				background.SetSequence(IsTwoStateToggle && toggled ? 1 : 0, frame);
			background.gotoAndStop(frame);
			backgroundHighlight.Visible = hovered && enabled;
		}

		/// <summary>
		/// Centres the label on the background, then widens the click region if asked.
		/// </summary>
		private void Layout()
		{
			Rect bg = background.GetSprite().GetRect();
			label.ScaleX = label.ScaleY = 1f;
			if (ConstrainText && label.TextWidth > 0 && label.TextWidth > bg.width - TextPadding * 2)
				label.ScaleX = label.ScaleY = Mathf.Max(0f, bg.width - TextPadding * 2) / label.TextWidth;
			label.X = bg.x + (bg.width - label.TextWidth) / 2 + textOffsetX;
			label.Y = bg.y + (bg.height - label.TextHeight) / 2 + textOffsetY;

			if (minimumClickRegionSize > 0)
			{
				float w = Mathf.Max(bg.width, minimumClickRegionSize);
				float h = Mathf.Max(bg.height, minimumClickRegionSize);
				background.AdditionalMouseRect = new Rect(bg.center.x - w / 2, bg.center.y - h / 2, w, h);
			}
		}
	}
}
