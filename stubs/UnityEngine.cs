// Stand-in for the Unity engine (a plain stand-in, not a rebuild): live objects with names and instance ids,
// components, shaders, textures, materials with float and texture properties, Resources, Time, the active scene,
// and Host, the host's way to run a frame. Destroy on a component calls its OnDestroy.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> Live = new();
        private static int _lastId;
        private readonly int _id = ++_lastId;

        public Object()
        {
            Live.Add(this);
        }

        public string name { get; set; } = string.Empty;

        internal static Object[] All => Live.ToArray();

        public int GetInstanceID() => _id;

        public static void Destroy(Object obj)
        {
            if (Live.Remove(obj))
            {
                ClassInjector.Send(obj, "OnDestroy");
            }
        }
    }

    public class MonoBehaviour : Object
    {
        public MonoBehaviour(IntPtr pointer)
        {
        }
    }

    public sealed class Shader : Object
    {
    }

    public sealed class Texture : Object
    {
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new();
        private readonly Dictionary<string, Texture> _textures = new();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }

        public bool HasProperty(string name) => _floats.ContainsKey(name) || _textures.ContainsKey(name);
        public float GetFloat(string name) => _floats.GetValueOrDefault(name);
        public void SetFloat(string name, float value) => _floats[name] = value;
        public Texture? GetTexture(string name) => _textures.GetValueOrDefault(name);
        public void SetTexture(string name, Texture value) => _textures[name] = value;
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Type type) =>
            new(Object.All.Where(type.IsInstanceOfType).ToList());
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>Not Unity's: the host's frame loop. Advances unscaled time, then calls Update on each live component.</summary>
    public static class Host
    {
        public static void RunFrame(float seconds)
        {
            Time.unscaledTime += seconds;
            foreach (var component in Object.All.OfType<MonoBehaviour>())
            {
                ClassInjector.Send(component, "Update");
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly record struct Scene(string name);

    public static class SceneManager
    {
        private static Scene _active = new(string.Empty);

        public static Scene GetActiveScene() => _active;

        public static void LoadScene(string sceneName) => _active = new Scene(sceneName);
    }
}
