// Stand-in for UnityEngine.Component and UnityEngine.Behaviour (parts of a GameObject). A
// Component reaches its gameObject, transform and sibling components; Behaviour adds enabled,
// which raises OnEnable/OnDisable through the host loop as in Unity.
namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject gameObjectRef;

        public GameObject gameObject { get { return gameObjectRef; } }

        public Transform transform { get { return gameObjectRef == null ? null : gameObjectRef.transform; } }

        internal override string GetObjectName()
        {
            return gameObjectRef == null ? base.GetObjectName() : gameObjectRef.name;
        }

        internal override void SetObjectName(string value)
        {
            if (gameObjectRef == null)
            {
                base.SetObjectName(value);
            }
            else
            {
                gameObjectRef.name = value;
            }
        }

        /// <summary>
        /// Only the generic GetComponent exists in this stub; Unity also offers GetComponent by
        /// Type or name, GetComponentInChildren, CompareTag and SendMessage.
        /// </summary>
        public T GetComponent<T>()
        {
            return gameObjectRef.GetComponent<T>();
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            if (gameObjectRef != null)
            {
                Internal.HostLoop.ComponentDestroyed(this, gameObjectRef.activeInHierarchy);
                gameObjectRef.components.Remove(this);
            }
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (value != enabledValue)
                {
                    enabledValue = value;
                    Internal.HostLoop.BehaviourEnabledChanged(this, value);
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return enabledValue && !destroyed && gameObjectRef != null && gameObjectRef.activeInHierarchy; }
        }
    }
}
