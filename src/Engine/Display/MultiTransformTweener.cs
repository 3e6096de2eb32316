/*
 * Plays a keyframe animation on an IAnimationActor: Init snaps the actor to the first Transform,
 * then each pair of neighbouring keyframes becomes linear SimpleTweens, one per changed channel.
 * Each finishing tween calls CheckAllTweensComplete, and once a segment's tweens have all
 * finished, createNextTweens recycles them and builds the next segment, so playback advances only
 * through these callbacks. FinalCallback runs at the last keyframe.
 */
using System;
using System.Collections.Generic;
using Engine.Utilities;

namespace Engine.Display
{
    public class MultiTransformTweener
    {
        /// <summary>
        /// Tweens go back to the pool when the following segment is built, so they are reused
        /// across segments and Init calls.
        /// </summary>
        private ObjectPool<SimpleTween> tweens = new ObjectPool<SimpleTween>();

        /// <summary>
        /// Init clears this, so assign it after Init; a one-element list finishes inside Init while
        /// it is still null.
        /// </summary>
        public Action FinalCallback;

        private List<Transform> transforms;
        private Transform currentTransform;
        private IAnimationActor drawable;

        private List<SimpleTween> currentTweens = new List<SimpleTween>();
        private int completeTweenCounter = 0;
        /// <summary>
        /// Index of currentTransform; once a segment is built, both refer to its end keyframe,
        /// which the next segment starts from.
        /// </summary>
        private int position = 0;

        private float timeFactor = 1f;
        private float moveFactor = 1f;

        /// <summary>
        /// A keyframe; a null channel is skipped by applyTransform and gets no tween.
        /// </summary>
        public class Transform
        {
            public readonly float? ScaleX;
            public readonly float? ScaleY;
            public readonly float? X;
            public readonly float? Y;
            public readonly float? Rotation;

            /// <summary>
            /// A timestamp, not a duration: a segment lasts the difference between its two
            /// keyframes' Time.
            /// </summary>
            public readonly float Time;

            public Transform(float time = 1f / 30f, float? x = null, float? y = null, float? scaleX = null, float? scaleY = null, float? rotation = null)
            {
                X = x;
                Y = y;
                ScaleX = scaleX;
                ScaleY = scaleY;
                Rotation = rotation;
                Time = time;
            }
        }

        public MultiTransformTweener()
        {

        }

        /// <summary>
        /// The list must hold at least one keyframe or indexing it throws; the first keyframe is
        /// applied unscaled before the first segment is built.
        /// </summary>
        public void Init(IAnimationActor drawable, List<Transform> transforms, float moveFactor = 1f, float timeFactor = 1f)
        {
            FinalCallback = null;
            position = 0;
            this.transforms = transforms;
            this.currentTransform = transforms[position];
            this.moveFactor = moveFactor;
            this.timeFactor = timeFactor;

            this.drawable = drawable;
            applyTransform(currentTransform);
            createNextTweens();
        }

        private void applyTransform(Transform transform)
        {
            if (transform.X != null) drawable.X = (float)transform.X;
            if (transform.Y != null) drawable.Y = (float)transform.Y;
            if (transform.ScaleX != null) drawable.ScaleX = (float)transform.ScaleX;
            if (transform.ScaleY != null) drawable.ScaleY = (float)transform.ScaleY;
            if (transform.Rotation != null) drawable.Rotation = (float)transform.Rotation;
        }

        private void createNextTweens()
        {
            // If there are no more transforms then finish
            if ((transforms.Count - 1) == position)
            {
                if (FinalCallback != null) FinalCallback();
                return;
            }

            // Take all current tweens and return them to the pool
            while (currentTweens.Count > 0)
            {
                SimpleTween st = currentTweens[0];
                currentTweens.RemoveAt(0);
                tweens.ReturnObject(st);
            }

            completeTweenCounter = 0;
            position++;

            Transform end = transforms[position];

            // Example: times 0.5 and 1.5 with timeFactor 2 give a segment of 2.
            float totalTime = (end.Time - currentTransform.Time);
            totalTime *= timeFactor;


            // The start keyframe must also carry a value here, since it is cast to float.
            // Positions start moveFactor-scaled except in the first segment, because Init placed
            // the actor at the unscaled first keyframe: X values 10, 20, 30 with moveFactor 2
            // tween 10 to 40, then 40 to 60.
            if (end.X != null && end.X != currentTransform.X)
            {
                SimpleTween xT = tweens.GetNextObject();
                xT.Init(((float x) => { drawable.X = x; }),
                        SimpleTween.EaseLinear,
                        (float)currentTransform.X * (position > 1 ? moveFactor : 1f),
                        (float)end.X * moveFactor,
                        totalTime,
                        false
                        );

                xT.OnFinish = new SimpleTweenFinish(CheckAllTweensComplete);
                currentTweens.Add(xT);
            }

            if (end.Y != null && end.Y != currentTransform.Y)
            {
                SimpleTween yT = tweens.GetNextObject();
                yT.Init(((float y) => { drawable.Y = y; }),
                        SimpleTween.EaseLinear,
                        (float)currentTransform.Y * (position > 1 ? moveFactor : 1f),
                        (float)end.Y * moveFactor,
                        totalTime,
                        false
                        );

                yT.OnFinish = new SimpleTweenFinish(CheckAllTweensComplete);
                currentTweens.Add(yT);
            }

            // Scale and rotation ignore moveFactor.
            if (end.ScaleX != null && end.ScaleX != currentTransform.ScaleX)
            {
                SimpleTween stScaleX = tweens.GetNextObject();
                stScaleX.Init(((float scaleX) => { drawable.ScaleX = scaleX; }),
                        SimpleTween.EaseLinear,
                        (float)currentTransform.ScaleX,
                        (float)end.ScaleX,
                        totalTime,
                        false);

              
                stScaleX.OnFinish = new SimpleTweenFinish(CheckAllTweensComplete);
                currentTweens.Add(stScaleX);
            }

            if (end.ScaleY != null && end.ScaleY != currentTransform.ScaleY)
            {
                SimpleTween stScaleY = tweens.GetNextObject();
                stScaleY.Init(((float scaleY) => { drawable.ScaleY = scaleY; }),
                        SimpleTween.EaseLinear,
                        (float)currentTransform.ScaleY,
                        (float)end.ScaleY,
                        totalTime,
                        false);


                stScaleY.OnFinish = new SimpleTweenFinish(CheckAllTweensComplete);
                currentTweens.Add(stScaleY);
            }
            if (end.Rotation != null && end.Rotation != currentTransform.Rotation)
            {
                SimpleTween stRotation = tweens.GetNextObject();
                stRotation.Init(((float rotation) => { drawable.Rotation = rotation; }),
                        SimpleTween.EaseLinear,
                        (float)currentTransform.Rotation,
                        (float)end.Rotation,
                        totalTime,
                        false);

                stRotation.OnFinish = new SimpleTweenFinish(CheckAllTweensComplete);
                currentTweens.Add(stRotation);
            }
            // If no channel changed, no tween was added, nothing calls CheckAllTweensComplete, and
            // playback stays at this keyframe.
            currentTransform = end;
        }

        /// <summary>
        /// When the count reaches the segment's tween count, the next segment is built from inside
        /// this callback.
        /// </summary>
        private void CheckAllTweensComplete()
        {
            ++completeTweenCounter;
            if (completeTweenCounter >= currentTweens.Count)
            {
                createNextTweens();
            }
        }
    }
}
