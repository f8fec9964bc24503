// Stand-in for the Unity engine: objects, components and transforms in memory, with no scene,
// renderer or frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        /// <summary>
        /// Only this bool conversion treats a destroyed object as missing; == null here compares
        /// references, unlike Unity, whose == also reports destroyed objects as null.
        /// </summary>
        public static implicit operator bool(Object value) { return !ReferenceEquals(value, null) && !value.destroyed; }

        internal Object CopyMembers() { return (Object)MemberwiseClone(); }

        // A GameObject is copied with its components and children, any other object member-wise.
        public static T Instantiate<T>(T original) where T:Object
        {
            GameObject source = original as GameObject;
            // Components are copied with their woken flag, so a copy of an object that has already
            // woken never runs Awake, unlike Unity; a component passed in alone is copied by
            // itself, while Unity copies its whole GameObject.
            Object copy = source ? source.CopyTree() : original.CopyMembers();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T:Object
        {
            T copy = Instantiate(original);
            (copy as GameObject).transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        /// <summary>
        /// Only the object and its own components are marked destroyed and it is taken off its
        /// parent; its children are not marked, unlike Unity, which destroys them as well.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            obj.destroyed = true;
            GameObject item = obj as GameObject;
            if (item == null) return;
            item.transform.SetParent(null, false);
            foreach (Component component in item.components) component.destroyed = true;
        }

        // No scenes load here, so every object already outlives them.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject:Object
    {
        internal List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name) { this.name = name; AddComponent<Transform>(); }
        // For copies, which bring their own Transform.
        GameObject() { }

        public Transform transform { get { return (Transform)components[0]; } }
        bool activeInHierarchy { get { return active && (!transform.parent || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value) { active = value; Wake(); }

        public T GetComponent<T>() where T:Component { return (T)components.Find(x => x is T); }

        public T AddComponent<T>() where T:Component, new()
        {
            T component = new T();
            component.owner = this;
            components.Add(component);
            Wake();
            return component;
        }

        // Each component's Awake runs once, when its object is first active in the hierarchy.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in components.ToArray())
                if (!component.woken)
                {
                    component.woken = true;
                    MethodInfo awake = component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (awake != null) awake.Invoke(component, null);
                }
            foreach (Transform child in transform) child.gameObject.Wake();
        }

        internal GameObject CopyTree()
        {
            GameObject copy = new GameObject {name = name, active = active};
            foreach (Component component in components)
            {
                Component clone = (Component)component.CopyMembers();
                clone.owner = copy;
                copy.components.Add(clone);
            }
            copy.transform.parent = null;
            copy.transform.children = new List<Transform>();
            foreach (Transform child in transform) child.gameObject.CopyTree().transform.SetParent(copy.transform, false);
            return copy;
        }

        internal void Collect<T>(List<T> found) where T:Component
        {
            foreach (Component component in components) if (component is T) found.Add((T)component);
            foreach (Transform child in transform) child.gameObject.Collect(found);
        }
    }

    public class Component:Object
    {
        internal GameObject owner;
        internal bool woken;

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        public override string name { get { return owner.name; } set { owner.name = value; } }

        public T GetComponent<T>() where T:Component { return owner.GetComponent<T>(); }

        // Inactive ones too, as all callers ask.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T:Component
        {
            List<T> found = new List<T>();
            owner.Collect(found);
            return found.ToArray();
        }
    }

    public class MonoBehaviour:Component { }

    public class ScriptableObject:Object { }

    public class Mesh:Object { }

    public sealed class MeshFilter:Component
    {
        public Mesh sharedMesh;
    }

    public sealed class Transform:Component, IEnumerable
    {
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Transform parent { get; internal set; }
        public Vector3 position { get { return parent ? parent.TransformPoint(localPosition) : localPosition; } }
        public Quaternion rotation { get { return parent ? parent.rotation * localRotation : localRotation; } }

        // Keeps the local values, as all callers ask.
        public void SetParent(Transform value, bool worldPositionStays)
        {
            if (parent) parent.children.Remove(this);
            parent = value;
            if (value) value.children.Add(this);
        }

        /// <summary>
        /// Matches direct children by exact name only; Unity's Find also follows paths such as
        /// "attach/model".
        /// </summary>
        public Transform Find(string name) { return children.Find(x => x.name == name); }

        public IEnumerator GetEnumerator() { return children.GetEnumerator(); }

        Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * new Vector3(point.x * localScale.x, point.y * localScale.y, point.z * localScale.z);
            return parent ? parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(localRotation) * ((parent ? parent.InverseTransformPoint(point) : point) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }

        public override string ToString() { return FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})"); }
    }

    public struct Quaternion
    {
        public static readonly Quaternion identity = new Quaternion(0, 0, 0, 1);
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion turned = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(turned.x, turned.y, turned.z);
        }

        public override string ToString() { return FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2}, {w:F2})"); }
    }
}
