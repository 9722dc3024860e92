// Stand-in for the Unity engine, which can't be had: the members the plugin and the game stand-in call, in
// their plainest form. The host sets the time and the graphics device. Every animation clip is one second
// long, so a state's normalizedTime is the seconds it has played, scaled by the animator's speed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour { }

    public static class Time
    {
        public static float time;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return Math.Max(a, b); }

        public static float Clamp(float value, float min, float max) { return Math.Clamp(value, min, max); }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.OpenGLCore;
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
        public float normalizedTime;
    }

    public class Animator
    {
        public float speed = 1f;
        public readonly int layerCount;
        private readonly int[] _state;
        private readonly float[] _time, _fade;
        private readonly HashSet<string> _triggers = new HashSet<string>();

        public Animator(int layers, int state)
        {
            layerCount = layers;
            _state = new int[layers];
            Array.Fill(_state, state);
            _time = new float[layers];
            _fade = new float[layers];
        }

        public static int StringToHash(string name)
        {
            int hash = 17;
            foreach (char c in name) hash = hash * 31 + c;
            return hash;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            return new AnimatorStateInfo { fullPathHash = _state[layer], normalizedTime = _time[layer] };
        }

        public bool IsInTransition(int layer) { return _fade[layer] > 0f; }

        // The layer is in the new state at once and counts as in transition for the fade's length.
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer)
        {
            _state[layer] = stateHashName;
            _time[layer] = 0f;
            _fade[layer] = fixedTransitionDuration;
        }

        public void SetTrigger(string name) { _triggers.Add(name); }

        public void ResetTrigger(string name) { _triggers.Remove(name); }

        public bool GetBool(string name) { return _triggers.Contains(name); }

        public void Update(float deltaTime)
        {
            for (int l = 0; l < layerCount; l++)
            {
                _time[l] += deltaTime * speed;
                _fade[l] -= deltaTime;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, OpenGLCore }
}
