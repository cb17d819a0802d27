// Stand-in for MelonLoader, the mod loader: the base class whose callbacks the host calls, and the
// assembly attribute through which the host finds the mod's type.
using System;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }

        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }

        public virtual void OnApplicationQuit() { }

        public virtual void OnUpdate() { }

        public virtual void OnFixedUpdate() { }
    }

    /// <summary>Names the assembly's mod; the host creates an instance of ModType.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            ModType = type;
        }

        public Type ModType { get; }
    }
}
