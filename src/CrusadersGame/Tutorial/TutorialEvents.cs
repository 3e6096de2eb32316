using System;

namespace CrusadersGame.Tutorial
{
    /// <summary>
    /// Tutorial announcements shared by the game UI and the tutorial. UI parts announce clips
    /// (named elements the tutorial may point at or cut out) when they appear or move; the
    /// tutorial announces options as they are added or removed, and its end.
    /// </summary>
    public class TutorialEvents
    {
        /// <summary>
        /// A named clip has just appeared, so a tutorial waiting for it can look it up again.
        /// </summary>
        public event Action<string> OnTutorialClipAvailable;

        /// <summary>
        /// A named clip has moved or changed size, so cutouts made from it must be rebuilt.
        /// </summary>
        public event Action<string> OnTutorialClipChanged;

        public event Action<string> OnTutorialOptionAdded;
        public event Action<string> OnTutorialOptionRemoved;
        public event Action OnTutorialFinished;

        public void FireTutorialClipAvailable(string clipName)
        {
            if (OnTutorialClipAvailable != null)
            {
                OnTutorialClipAvailable(clipName);
            }
        }

        public void FireTutorialClipChanged(string clipName)
        {
            if (OnTutorialClipChanged != null)
            {
                OnTutorialClipChanged(clipName);
            }
        }

        public void FireTutorialOptionAdded(string option)
        {
            if (OnTutorialOptionAdded != null)
            {
                OnTutorialOptionAdded(option);
            }
        }

        public void FireTutorialOptionRemoved(string option)
        {
            if (OnTutorialOptionRemoved != null)
            {
                OnTutorialOptionRemoved(option);
            }
        }

        public void FireTutorialFinished()
        {
            if (OnTutorialFinished != null)
            {
                OnTutorialFinished();
            }
        }
    }
}
