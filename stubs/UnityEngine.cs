// Stand-in for the Unity engine (UnityEngine): only the members the plug-in calls, plain, without rendering or physics.
// As the engine does, AddComponent runs a component's Awake (deferred while its object is inactive),
// and SendMessage calls a method of that name, such as OnTriggerEnter, on each component.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        public static implicit operator bool(Object o) => o is not null;

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }
    }

    // The scene holds every object, as the engine's scene does.
    public class GameObject : Object
    {
        private static readonly List<GameObject> s_scene = new List<GameObject>();
        private readonly List<Component> m_components = new List<Component>();
        private readonly List<Component> m_asleep = new List<Component>();

        public Transform transform { get; }
        private bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            s_scene.Add(this);
            transform = new Transform { gameObject = this };
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            m_components.Add(component);
            m_asleep.Add(component);
            if (m_active)
                SetActive(true);
            return component;
        }

        public void SetActive(bool value)
        {
            m_active = value;
            if (!value)
                return;
            var awaking = m_asleep.ToArray();
            m_asleep.Clear();
            foreach (var component in awaking)
                Call(component, "Awake");
        }

        public void SendMessage(string methodName, object value)
        {
            foreach (var component in m_components.ToArray())
                Call(component, methodName, value);
        }

        private static void Call(Component component, string methodName, params object[] args) =>
            component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, args);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        private readonly List<Transform> m_children = new List<Transform>();

        public Vector3 position;
        public Quaternion rotation;

        public void SetParent(Transform parent) => parent.m_children.Add(this);

        public Transform Find(string n) => m_children.Find(child => child.gameObject.name == n);
    }

    public class MonoBehaviour : Component { }

    public class Collider : Component { }

    public class ScriptableObject : Object { }

    // The engine cannot read real bundles here: a loaded bundle holds no assets.
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromStream(Stream stream) => new AssetBundle();

        public T[] LoadAllAssets<T>() => Array.Empty<T>();

        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public struct Quaternion { }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public float magnitude => MathF.Sqrt(Dot(this, this));

        public void Set(float newX, float newY, float newZ) => this = new Vector3(newX, newY, newZ);
        public void Normalize() => this = this * (1f / magnitude);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) => vector - planeNormal * (Dot(vector, planeNormal) / Dot(planeNormal, planeNormal));

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
    }

    public static class Random
    {
        public static float Range(float min, float max) => min + (float)System.Random.Shared.NextDouble() * (max - min);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.WriteLine(message);
    }
}
