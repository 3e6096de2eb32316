using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.GameScreen
{
    /// <summary>
    /// A pointing finger that keeps sliding from one formation slot to another, to show the
    /// player which drag the tutorial wants. Stop hides it during a drag; Start shows it again.
    /// </summary>
    public class FormationFingerDragAnimation : Drawable
    {
        private static readonly float DragTime = 1.0f;
        private static readonly float PauseTime = 0.5f;

        private Drawable finger = new Drawable("TutorialFinger");
        private SimpleTween dragTween = new SimpleTween();
        private SimpleTimer pauseTimer = new SimpleTimer();

        private float fromX;
        private float fromY;
        private float toX;
        private float toY;

        public FormationFingerDragAnimation()
            : base()
        {
            MouseEnabled = false;
            MouseChildren = false;
            addChild(finger);
            // Draws above the formation in the character layer's depth sorting.
            SortInfo = new CustomSortInfo() { SortValue = 99999 };
        }

        public void Init(FormationSlot from, FormationSlot to)
        {
            fromX = from.X + FormationSlot.CenterOffsetX;
            fromY = from.Y + FormationSlot.CenterOffsetY;
            toX = to.X + FormationSlot.CenterOffsetX;
            toY = to.Y + FormationSlot.CenterOffsetY;
        }

        public void Start()
        {
            Visible = true;
            StartDrag();
        }

        public void Stop()
        {
            dragTween.Stop();
            pauseTimer.Stop();
            Visible = false;
        }

        private void StartDrag()
        {
            finger.X = fromX;
            finger.Y = fromY;
            dragTween.Init(Drag, SimpleTween.QuadEaseInOut, 0, 1, DragTime);
            dragTween.OnFinish = DragDone;
        }

        private void Drag(float progress)
        {
            finger.X = fromX + (toX - fromX) * progress;
            finger.Y = fromY + (toY - fromY) * progress;
        }

        private void DragDone()
        {
            // Rests on the target slot for a moment, then starts over from the first slot.
            pauseTimer.Start(PauseTime, StartDrag, false);
        }
    }
}
