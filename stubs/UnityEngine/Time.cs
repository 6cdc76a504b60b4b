// Stand-in for the Unity engine's clock and maths, which can't be had here, with the frame step that
// the host calls in place of the engine's loop.
using System;
using System.Linq;
using UnityEngine.Networking;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public static class Frame
    {
        public const float Length = 1f / 60f;

        // One frame: the clock moves on, live components that have an Update run, and the web
        // requests sent before this step complete.
        public static void Step()
        {
            Time.frameCount++;
            Time.unscaledTime += Length;
            foreach (Component component in Object.Live.OfType<Component>().ToArray())
                if (component != null) Component.Call(component, "Update");
            UnityWebRequest.CompleteSent();
        }
    }
}
