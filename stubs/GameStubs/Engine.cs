/*
 * Stand-in for the engine (UnityEngine) and its IL2CPP interop layer: components made through
 * their pointer constructor and driven every frame, the frame clock, type handles, and the
 * interop's object and collection wrappers as the plugin uses them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Made through the pointer constructor the interop layer gives injected types.</summary>
    public class MonoBehaviour
    {
        /// <summary>
        /// The pointer is ignored here; in Il2CppInterop this constructor ties the managed object
        /// to the native object at that address.
        /// </summary>
        public MonoBehaviour(IntPtr pointer)
        {
        }
    }

    public static class Time
    {
        /// <summary>
        /// Both are set only by EngineLoop.Frame here, from the host's clock, rather than by the
        /// engine itself.
        /// </summary>
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>The host's frame loop: components are updated, then late-updated, every frame.</summary>
    public static class EngineLoop
    {
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly List<(MonoBehaviour Component, Action? Update, Action? LateUpdate)> Components = new();
        private static long _nextPointer = 0x1000;

        public static T AddComponent<T>() where T : MonoBehaviour
        {
            var component = (T)Activator.CreateInstance(typeof(T), new IntPtr(_nextPointer += 0x10))!;
            Components.Add((component, Bind(component, "Update"), Bind(component, "LateUpdate")));
            return component;
        }

        public static void Frame(float unscaledTime)
        {
            Time.unscaledTime = unscaledTime;
            Time.frameCount++;
            foreach (var (_, update, _) in Components.ToArray()) update?.Invoke();
            foreach (var (_, _, lateUpdate) in Components.ToArray()) lateUpdate?.Invoke();
        }

        private static Action? Bind(MonoBehaviour component, string name)
            => component.GetType().GetMethod(name, Instance, Type.EmptyTypes) is { } method
                ? (Action)Delegate.CreateDelegate(typeof(Action), component, method)
                : null;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute
    {
    }
}

namespace Il2CppSystem
{
    public class Object
    {
        public T? TryCast<T>() where T : Object => this as T;
    }

    public sealed class Type : Object
    {
        public Type(System.Type managed) => Managed = managed;

        public System.Type Managed { get; }

        public override bool Equals(object? other) => other is Type type && type.Managed == Managed;
        public override int GetHashCode() => Managed.GetHashCode();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public void Add(T item) => _items.Add(item);
    }

    public sealed class KeyValuePair<TKey, TValue>
    {
        public KeyValuePair(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; }
        public TValue Value { get; }
    }

    public class Dictionary<TKey, TValue> : Object where TKey : notnull
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

        public TValue this[TKey key]
        {
            get => _items[key];
            set => _items[key] = value;
        }

        public System.Collections.Generic.IEnumerable<TValue> Values => _items.Values;

        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value!);

        public bool Remove(TKey key) => _items.Remove(key);

        public Enumerator GetEnumerator() => new(_items.GetEnumerator());

        public sealed class Enumerator
        {
            private System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator _inner;

            internal Enumerator(System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator inner) => _inner = inner;

            public KeyValuePair<TKey, TValue> Current => new(_inner.Current.Key, _inner.Current.Value);

            public bool MoveNext() => _inner.MoveNext();
        }
    }
}
