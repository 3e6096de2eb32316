// Stand-in for UnityEngine.Object (base of every engine object): names, Unity's "a destroyed
// object equals null" comparison, Destroy (carried out at the end of the frame, as Unity does),
// DestroyImmediate and FindObjectOfType over the in-memory scene.
namespace UnityEngine
{
    public class Object
    {
        private static int lastInstanceId;

        private readonly int instanceId = System.Threading.Interlocked.Increment(ref lastInstanceId);
        private string objectName;

        /// <summary>Set once destruction has taken effect; the object then compares equal to null.</summary>
        internal bool destroyed;

        public string name
        {
            get { return GetObjectName(); }
            set { SetObjectName(value); }
        }

        internal virtual string GetObjectName()
        {
            return objectName ?? string.Empty;
        }

        internal virtual void SetObjectName(string value)
        {
            objectName = value;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object))
            {
                return false;
            }
            return CompareBaseObjects(this, (Object)other);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        private static bool IsNullOrDestroyed(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = IsNullOrDestroyed(lhs);
            bool rhsNull = IsNullOrDestroyed(rhs);
            if (lhsNull || rhsNull)
            {
                return lhsNull && rhsNull;
            }
            return ReferenceEquals(lhs, rhs);
        }

        public static implicit operator bool(Object exists)
        {
            return !IsNullOrDestroyed(exists);
        }

        public static bool operator ==(Object x, Object y)
        {
            return CompareBaseObjects(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !CompareBaseObjects(x, y);
        }

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (!IsNullOrDestroyed(obj))
            {
                Internal.HostLoop.ScheduleDestroy(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNullOrDestroyed(obj))
            {
                obj.DestroyNow();
            }
        }

        /// <summary>Does the work of destruction; GameObject and Component extend it.</summary>
        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        /// <summary>The first component of type T on an active object, in creation order.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            return Internal.Scene.FindComponent<T>();
        }
    }
}
