// Stand-in for UnityEngine.Component and UnityEngine.Behaviour (parts of a GameObject). Component
// reaches its gameObject, transform and sibling components; Behaviour adds enabled, which raises
// OnEnable/OnDisable through the host loop as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject gameObjectRef;

        public GameObject gameObject { get { return gameObjectRef; } }

        public Transform transform { get { return gameObjectRef == null ? null : gameObjectRef.transform; } }

        public string tag
        {
            get { return gameObjectRef.tag; }
            set { gameObjectRef.tag = value; }
        }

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

        public bool CompareTag(string tag) { return gameObjectRef.CompareTag(tag); }

        public T GetComponent<T>() { return gameObjectRef.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObjectRef.GetComponent(type); }
        public Component GetComponent(string type) { return gameObjectRef.GetComponent(type); }
        public T[] GetComponents<T>() { return gameObjectRef.GetComponents<T>(); }
        public Component[] GetComponents(Type type) { return gameObjectRef.GetComponents(type); }
        public void GetComponents<T>(List<T> results) { gameObjectRef.GetComponents(results); }
        public T GetComponentInChildren<T>() { return gameObjectRef.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return gameObjectRef.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type) { return gameObjectRef.GetComponentInChildren(type); }
        public T[] GetComponentsInChildren<T>() { return gameObjectRef.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObjectRef.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObjectRef.GetComponentInParent<T>(); }

        public void SendMessage(string methodName) { gameObjectRef.SendMessage(methodName); }
        public void SendMessage(string methodName, object value) { gameObjectRef.SendMessage(methodName, value); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { gameObjectRef.SendMessage(methodName, value, options); }

        internal void MarkDestroyed()
        {
            destroyed = true;
            destroyPending = false;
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
            MarkDestroyed();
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
                if (value == enabledValue)
                {
                    return;
                }
                enabledValue = value;
                Internal.HostLoop.BehaviourEnabledChanged(this, value);
            }
        }

        public bool isActiveAndEnabled
        {
            get { return enabledValue && !destroyed && gameObjectRef != null && gameObjectRef.activeInHierarchy; }
        }
    }
}
