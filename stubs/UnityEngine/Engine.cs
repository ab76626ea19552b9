// Stand-in for the Unity engine's clock, frame loop and small helpers (Time, Vector3, Mathf,
// Random, Application). Engine.Frame is the stand-in's own: the host calls it to run one frame,
// where the real engine runs its frames by itself.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        // Advances the clock by the step, then runs every live MonoBehaviour's Update, then every
        // LateUpdate. Runs and tests never sleep: the clock moves only here.
        public static void Frame(float seconds)
        {
            Time.unscaledTime += seconds;
            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
                    if (!behaviour.Destroyed) behaviour.Call(message);
            }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", x, y, z);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        public static float Range(float min, float max) => min + (float)Source.NextDouble() * (max - min);
    }

    public static class Application
    {
        public static string version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
    }
}
