// Stand-in for the render pipeline's volume framework (UnityEngine.Rendering, and ColorAdjustments
// of its Universal pipeline): a profile keeps its components and a parameter its value. Nothing is
// rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }

    public class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides) where T : VolumeComponent, new()
        {
            var c = new T();
            components.Add(c);
            return c;
        }
    }

    public class VolumeComponent : ScriptableObject { }

    /// <summary>A float kept within its range.</summary>
    public class ClampedFloatParameter
    {
        private readonly float _min, _max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false)
        {
            _min = min;
            _max = max;
            this.value = Math.Clamp(value, min, max);
        }

        public float value { get; private set; }

        public void SetValue(ClampedFloatParameter parameter)
        {
            value = Math.Clamp(parameter.value, _min, _max);
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class ColorAdjustments : VolumeComponent
    {
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }
}
