// Stand-in for UnityEngine.GameObject (a scene object holding components), kept in an in-memory
// scene: AddComponent (Awake/OnEnable run at once when the object is active, as in Unity),
// GetComponent, Find, SetActive/activeSelf/activeInHierarchy. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private readonly Transform transformComponent;
        private bool activeSelfValue = true;

        public GameObject(string name)
        {
            this.name = name;
            transformComponent = (Transform)CreateComponent(typeof(Transform));
            components.Add(transformComponent);
            Internal.Scene.Register(this);
        }

        public Transform transform { get { return transformComponent; } }

        /// <summary>The Unity layer (which cameras see it); only kept here.</summary>
        public int layer { get; set; }

        public bool activeSelf { get { return activeSelfValue; } }

        public bool activeInHierarchy
        {
            get
            {
                // In this stub a destroyed object reads as inactive, while Unity throws
                // MissingReferenceException when this property is read on a destroyed object.
                if (!activeSelfValue || destroyed)
                {
                    return false;
                }
                Transform parent = transformComponent.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (value == activeSelfValue)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            activeSelfValue = value;
            if (wasActive != activeInHierarchy)
            {
                Internal.HostLoop.HierarchyActivationChanged(this, !wasActive);
            }
        }

        public T AddComponent<T>() where T : Component
        {
            Component component = CreateComponent(typeof(T));
            components.Add(component);
            Internal.HostLoop.ComponentAdded(component);
            return (T)component;
        }

        /// <summary>
        /// Makes the component with gameObject already set, so that field initialisers and the
        /// constructor can reach gameObject and transform as in Unity.
        /// </summary>
        private Component CreateComponent(Type componentType)
        {
            Component component = (Component)RuntimeHelpers.GetUninitializedObject(componentType);
            component.gameObjectRef = this;
            ConstructorInfo ctor = componentType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                ctor.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && c is T)
                {
                    return (T)(object)c;
                }
            }
            return default(T);
        }

        /// <summary>The first active GameObject with this name, in creation order.</summary>
        public static GameObject Find(string name)
        {
            return Internal.Scene.FindGameObject(name);
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            foreach (Transform child in transformComponent.children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            bool wasActive = activeInHierarchy;
            foreach (Component c in components.ToArray())
            {
                Internal.HostLoop.ComponentDestroyed(c, wasActive);
                c.destroyed = true;
            }
            transformComponent.DetachFromParent();
            destroyed = true;
            Internal.Scene.NoteDestroyed();
        }
    }
}
