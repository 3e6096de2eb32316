using System.Collections.Generic;
using UnityEngine;

namespace CrusadersGame.GameScreen
{
    /// <summary>
    /// A walk along straight lines between nodes, measured in pixels travelled. A cleared path is
    /// Complete; adding a node makes it walkable again until Move reaches the last node.
    /// </summary>
    public class Path
    {
        /// <summary>
        /// Where along the path the walker is, for RestoreState.
        /// </summary>
        public struct State
        {
            public int Segment;
            public float SegmentDistance;
            public bool Complete;
        }

        private List<Vector2> nodes = new List<Vector2>();
        private int segment;
        private float segmentDistance;
        private bool complete = true;

        public bool Complete
        {
            get { return complete; }
        }

        public bool HasPath
        {
            get { return nodes.Count > 0; }
        }

        public void Clear()
        {
            nodes.Clear();
            segment = 0;
            segmentDistance = 0;
            complete = true;
        }

        public void AddNode(Vector2 node)
        {
            nodes.Add(node);
            complete = false;
        }

        public State GetCurrentState()
        {
            return new State() { Segment = segment, SegmentDistance = segmentDistance, Complete = complete };
        }

        public void RestoreState(State state)
        {
            segment = state.Segment;
            segmentDistance = state.SegmentDistance;
            complete = state.Complete;
        }

        /// <summary>
        /// Walks distance pixels further and returns the new position. Reaching the last node
        /// makes the path Complete.
        /// </summary>
        public Vector2 Move(float distance)
        {
            while (segment < nodes.Count - 1)
            {
                float remaining = SegmentLength(segment) - segmentDistance;
                if (distance < remaining)
                {
                    segmentDistance += distance;
                    break;
                }

                distance -= remaining;
                segment++;
                segmentDistance = 0;
            }

            if (segment >= nodes.Count - 1)
            {
                complete = true;
            }

            return CurrentPosition;
        }

        /// <summary>
        /// Where a walk of distance pixels more would end, without walking it.
        /// </summary>
        public Vector2 GetPositionIn(float distance)
        {
            State state = GetCurrentState();
            Vector2 position = Move(distance);
            RestoreState(state);
            return position;
        }

        /// <summary>
        /// Share of the whole path already walked, 0 to 1. Setting it walks from the first node.
        /// </summary>
        public float PercentAlongPath
        {
            get
            {
                float total = TotalLength;
                if (total <= 0)
                {
                    return complete ? 1 : 0;
                }

                float walked = segmentDistance;
                for (int i = 0; i < segment && i < nodes.Count - 1; i++)
                {
                    walked += SegmentLength(i);
                }
                return walked / total;
            }
            set
            {
                segment = 0;
                segmentDistance = 0;
                complete = nodes.Count == 0;
                Move(TotalLength * Mathf.Clamp01(value));
                // Only a full walk counts as done; Move marks an exact end as Complete already.
                if (value < 1 && nodes.Count > 1)
                {
                    complete = false;
                }
            }
        }

        private Vector2 CurrentPosition
        {
            get
            {
                if (nodes.Count == 0)
                {
                    return Vector2.zero;
                }
                if (segment >= nodes.Count - 1)
                {
                    return nodes[nodes.Count - 1];
                }

                float length = SegmentLength(segment);
                float t = length > 0 ? segmentDistance / length : 1;
                return Vector2.Lerp(nodes[segment], nodes[segment + 1], t);
            }
        }

        private float TotalLength
        {
            get
            {
                float total = 0;
                for (int i = 0; i < nodes.Count - 1; i++)
                {
                    total += SegmentLength(i);
                }
                return total;
            }
        }

        private float SegmentLength(int index)
        {
            return Vector2.Distance(nodes[index], nodes[index + 1]);
        }
    }
}
