// Stand-in of the Unity engine's members that the plug-in calls: vectors, maths, game objects with
// components, the frame clock and random numbers. Not the engine: nothing is rendered or simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float k) => new Vector3(a.x * k, a.y * k, a.z * k);
        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Quaternion
    {
        /// <summary>Rotation as Euler angles in degrees.</summary>
        public Vector3 eulerAngles;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Cos(float a) => (float)Math.Cos(a);
        public static float Sin(float a) => (float)Math.Sin(a);
    }

    /// <summary>The frame clock: seconds since start, advanced by the host each frame.</summary>
    public static class Time
    {
        public static float time;
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();
        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);
    }

    public class Object
    {
        public string name = "";
    }

    public class Component : Object
    {
    }

    public class MonoBehaviour : Component
    {
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        public GameObject(string name) { this.name = name; }

        public T GetComponent<T>() where T : Component => _components.Find(c => c is T) as T;

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { name = name };
            _components.Add(c);
            return c;
        }
    }
}
