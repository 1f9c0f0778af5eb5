// Stand-in for Unity's object model: objects, components, the scene, behaviours and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        internal bool destroyed;
        string label = "";
        /// <summary>A component's name is its GameObject's, as in Unity.</summary>
        public string name {
            get => this is Component c && c.owner != null ? c.owner.name : label;
            set { if (this is Component c && c.owner != null) c.owner.name = value; else label = value; }
        }

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Takes effect at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object target) {
            if (target) Engine.doomed.Add(target);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object {
            if (!(original is GameObject source)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            var copy = Copy(source, parent, map);
            foreach (var component in map.Values.OfType<Component>()) Remap(component, map);
            if (worldPositionStays) {
                copy.transform.position = source.transform.position;
                copy.transform.rotation = source.transform.rotation;
            }
            foreach (var behaviour in map.Values.OfType<MonoBehaviour>()) Engine.Send(behaviour, "Awake");
            return (T)(Object)copy;
        }

        static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map) {
            var copy = new GameObject(source.name) { activeSelf = source.activeSelf };
            var from = source.transform;
            var to = copy.transform;
            map[source] = copy;
            map[from] = to;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            to.Attach(parent);
            foreach (var component in source.components.Where(c => !(c is Transform))) {
                var clone = component.CloneRaw();
                if (clone is MonoBehaviour behaviour) behaviour.started = false;
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (var child in from.children.ToArray()) Copy(child.gameObject, to, map);
            return copy;
        }

        /// <summary>Points object references inside a copied hierarchy at the copies.</summary>
        static void Remap(Component component, Dictionary<Object, Object> map) {
            for (var type = component.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    var value = field.GetValue(component);
                    if (value is Object reference && map.TryGetValue(reference, out var copy)) field.SetValue(component, copy);
                    else if (value is Object[] array && typeof(Object).IsAssignableFrom(field.FieldType.GetElementType())) {
                        var list = (Object[])Array.CreateInstance(field.FieldType.GetElementType(), array.Length);
                        for (int i = 0; i < array.Length; i++) list[i] = array[i] != null && map.TryGetValue(array[i], out var item) ? item : array[i];
                        field.SetValue(component, list);
                    }
                }
        }

        public static T FindAnyObjectByType<T>() where T : Object {
            foreach (var g in Engine.scene)
                if (!g.destroyed && g.activeInHierarchy)
                    foreach (var component in g.components)
                        if (component is T found && !component.destroyed) return found;
            return null;
        }
    }

    public class Component : Object {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public string tag { get; set; } = "Untagged";
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        internal Component CloneRaw() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) {
            var running = new Routine { owner = this };
            running.stack.Push(routine);
            if (Engine.Step(running)) Engine.routines.Add(running);
            return new Coroutine();
        }
    }

    public class ScriptableObject : Object {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true;
        public Transform transform { get; }

        public GameObject(string name) {
            this.name = name;
            transform = new Transform { owner = this };
            components.Add(transform);
            Engine.scene.Add(this);
        }

        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type) {
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            if (component is ParticleSystem) AddComponent<ParticleSystemRenderer>();
            if (component is MonoBehaviour behaviour && Engine.scene.Contains(this)) Engine.Send(behaviour, "Awake");
            return component;
        }

        public T GetComponent<T>() {
            foreach (var component in components)
                if (component is T found && !component.destroyed) return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) {
            var found = new List<T>();
            void Walk(GameObject g) {
                if (!includeInactive && !g.activeSelf) return;
                foreach (var component in g.components) if (component is T item && !component.destroyed) found.Add(item);
                foreach (var child in g.transform.children) Walk(child.gameObject);
            }
            if (includeInactive || activeInHierarchy) Walk(this);
            return found.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type) {
            var shape = new GameObject(type.ToString());
            shape.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type.ToString());
            shape.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "Default-Material" };
            shape.AddComponent<Collider>();
            return shape;
        }
    }

    public class Transform : Component {
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 scale = Vector3.one;
        Quaternion turn = Quaternion.identity;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get => turn; set => turn = value; }
        public Vector3 localScale { get => scale; set => scale = value; }

        internal Vector3 TransformPoint(Vector3 p) {
            var local = turn * Vector3.Scale(scale, p) + localPosition;
            return parent == null ? local : parent.TransformPoint(local);
        }

        internal Vector3 InversePoint(Vector3 p) {
            var local = parent == null ? p : parent.InversePoint(p);
            return Vector3.Divide(Quaternion.Inverse(turn) * (local - localPosition), scale);
        }

        internal Vector3 TransformVector(Vector3 v) {
            var local = turn * Vector3.Scale(scale, v);
            return parent == null ? local : parent.TransformVector(local);
        }

        public Vector3 InverseTransformVector(Vector3 v) {
            var local = parent == null ? v : parent.InverseTransformVector(v);
            return Vector3.Divide(Quaternion.Inverse(turn) * local, scale);
        }

        public Vector3 position {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InversePoint(value);
        }

        public Quaternion rotation {
            get => parent == null ? turn : parent.rotation * turn;
            set => turn = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        internal Vector3 lossyScale => parent == null ? scale : Vector3.Scale(parent.lossyScale, scale);

        public Vector3 localEulerAngles => turn.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromTo(Vector3.up, value);
        }

        internal void Attach(Transform next) {
            parent?.children.Remove(this);
            parent = next;
            next?.children.Add(this);
        }

        public void SetParent(Transform next, bool worldPositionStays) {
            if (!worldPositionStays) { Attach(next); return; }
            Vector3 place = position, size = lossyScale;
            Quaternion facing = rotation;
            Attach(next);
            position = place;
            rotation = facing;
            scale = next == null ? size : Vector3.Divide(size, next.lossyScale);
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle) {
            var spin = Quaternion.AngleAxis(angle, axis);
            position = point + spin * (position - point);
            rotation = spin * rotation;
        }
    }

    public class Coroutine { }

    public class AsyncOperation {
        internal System.Threading.Tasks.Task task;
        internal bool isDone => task == null || task.IsCompleted;
    }

    public sealed class WaitForSecondsRealtime {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class WaitForEndOfFrame { }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }

    internal sealed class Routine {
        public MonoBehaviour owner;
        public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        public object wait;
        public int frame;
        public float until;
    }
}
