// Stand-in for UnityEngine.Transform (position, rotation, scale and parent of a GameObject);
// computes the hierarchy for real. Setting parent keeps the world position, as in Unity.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Transform, rotation here can only be read, with no setter, and there is no
    /// SetParent, childCount or GetChild; the children are kept in an internal list instead.
    /// </summary>
    public class Transform : Component
    {
        private Vector3 localPositionValue = Vector3.zero;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = new Vector3(1f, 1f, 1f);
        private Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();

        protected Transform()
        {
        }

        public Vector3 localPosition
        {
            get { return localPositionValue; }
            set { localPositionValue = value; }
        }

        public Quaternion localRotation
        {
            get { return localRotationValue; }
            set { localRotationValue = value; }
        }

        public Vector3 localScale
        {
            get { return localScaleValue; }
            set { localScaleValue = value; }
        }

        public Vector3 position
        {
            get { return parentValue == null ? localPositionValue : parentValue.localToWorldMatrix.MultiplyPoint3x4(localPositionValue); }
            set { localPositionValue = parentValue == null ? value : parentValue.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return parentValue == null ? localRotationValue : parentValue.rotation * localRotationValue; }
        }

        /// <summary>World scale, ignoring skew (as Unity's lossyScale approximates it).</summary>
        public Vector3 lossyScale
        {
            get
            {
                if (parentValue == null)
                {
                    return localScaleValue;
                }
                Vector3 p = parentValue.lossyScale;
                return new Vector3(p.x * localScaleValue.x, p.y * localScaleValue.y, p.z * localScaleValue.z);
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentValue == null ? local : parentValue.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get { return localToWorldMatrix.inverse; }
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            return localToWorldMatrix.MultiplyPoint3x4(position);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            return worldToLocalMatrix.MultiplyPoint3x4(position);
        }

        /// <summary>Reparents keeping the world position, rotation and (unskewed) scale.</summary>
        public Transform parent
        {
            get { return parentValue; }
            set
            {
                if (value == parentValue)
                {
                    return;
                }
                for (Transform t = value; t != null; t = t.parentValue)
                {
                    if (t == this)
                    {
                        Debug.LogError("Can't set the parent of " + name + " to one of its own children.");
                        return;
                    }
                }

                Vector3 worldPosition = position;
                Quaternion worldRotation = rotation;
                Vector3 worldScale = lossyScale;
                bool wasActive = gameObject.activeInHierarchy;

                DetachFromParent();
                parentValue = value;
                if (value == null)
                {
                    localPositionValue = worldPosition;
                    localRotationValue = worldRotation;
                    localScaleValue = worldScale;
                }
                else
                {
                    value.children.Add(this);
                    localPositionValue = value.InverseTransformPoint(worldPosition);
                    localRotationValue = Quaternion.Inverse(value.rotation) * worldRotation;
                    Vector3 p = value.lossyScale;
                    localScaleValue = new Vector3(
                        p.x == 0f ? worldScale.x : worldScale.x / p.x,
                        p.y == 0f ? worldScale.y : worldScale.y / p.y,
                        p.z == 0f ? worldScale.z : worldScale.z / p.z);
                }

                if (wasActive != gameObject.activeInHierarchy)
                {
                    Internal.HostLoop.HierarchyActivationChanged(gameObject, !wasActive);
                }
            }
        }

        /// <summary>Leaves the parent with no other change (used on destroy and reparenting).</summary>
        internal void DetachFromParent()
        {
            if (parentValue != null)
            {
                parentValue.children.Remove(this);
                parentValue = null;
            }
        }
    }
}
