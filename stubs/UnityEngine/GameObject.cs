// Stand-in for the game engine (UnityEngine): GameObject, its components and its active state, written from how src/ and the other stand-ins call it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private Transform transformComponent;
        private bool active = true;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type tt = Array.Find(components, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transformComponent = (Transform)Attach((Component)Activator.CreateInstance(tt, true));
            EngineLoop.objects.Add(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => transformComponent;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transformComponent.parent == null || transformComponent.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) PropagateActive(activeInHierarchy);
        }

        internal void SetActiveRaw(bool value) => active = value;

        // Calls Awake/OnEnable or OnDisable down the part of the hierarchy whose state just changed.
        internal void PropagateActive(bool nowActive)
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed) { if (nowActive) mb.Activate(); else mb.Deactivate(); }
            foreach (Transform child in transformComponent.children.ToArray())
                if (child.gameObject.active && !child.destroyed) child.gameObject.PropagateActive(nowActive);
        }

        private Component Attach(Component c) { c.go = this; components.Add(c); return c; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            if (c is MonoBehaviour mb) { EngineLoop.behaviours.Add(mb); if (activeInHierarchy) mb.Activate(); }
            return c;
        }

        // A RectTransform added to a plain object takes the Transform's place, keeping its pose and ties.
        private Component ReplaceTransform(Type type)
        {
            Transform old = transformComponent;
            if (type.IsInstanceOfType(old)) return old;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.go = this;
            t.TakeOver(old);
            components[components.IndexOf(old)] = t;
            old.destroyed = true;
            return transformComponent = t;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) { mb.Deactivate(); if (mb.awoken) mb.Call(MonoBehaviour.OnDestroyMsg); mb.StopAllCoroutines(); EngineLoop.behaviours.Remove(mb); }
            components.Remove(c);
            c.destroyed = true;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) PropagateActive(false);
            foreach (Transform child in transformComponent.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) if (!(c is Transform)) RemoveComponent(c);
            transformComponent.Detach();
            transformComponent.destroyed = true;
            destroyed = true;
            EngineLoop.objects.Remove(this);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c is T t) list.Add(t);
            foreach (Transform child in go.transformComponent.children) Collect(child.gameObject, includeInactive, list);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Build(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }
    }
}
