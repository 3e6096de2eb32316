/*
 * A larger MessageBox that changes only sizes and fonts: a 435×255 box, Verdana24 message text and
 * 150×50 buttons in Grobold18. All behaviour is inherited.
 */
namespace Engine.Dialogs
{
	public class MessageBoxLarge : MessageBox
	{
		public MessageBoxLarge (Engine.Display.Drawable parentClip) : base(parentClip)
		{
		}
		
		protected override int boxWidth 
		{ 
			get 
			{
				return 435;
			} 
		}
		protected override int boxHeight 
		{ 
			get {
				return 255;
			} 
		}
		
		protected override string fontSize { get { return "Verdana24"; } }
		protected override int buttonWidth { get { return 150; } }
		protected override int buttonHeight { get { return 50; } }
		protected override string buttonFont { get { return "Grobold18"; } }

	}
}
