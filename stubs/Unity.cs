// Stand-in for Unity's object model and Il2CppInterop's array wrapper: live objects, Destroy, and
// Unity's rule that a destroyed object compares equal to null.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> LiveObjects = new List<Object>();
        private bool _destroyed;

        protected Object() { LiveObjects.Add(this); }

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object =>
            new Il2CppArrayBase<T>(LiveObjects.OfType<T>().ToArray());

        /// <summary>
        /// Destruction here takes effect at once, whereas Unity delays it to the end of the current
        /// frame, so a destroyed object already compares equal to null straight after this call.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            obj._destroyed = true;
            LiveObjects.Remove(obj);
            if (obj is GameObject gameObject)
                foreach (Component component in gameObject.Components)
                    Destroy(component);
        }

        private static bool IsNull(Object obj) => obj is null || obj._destroyed;

        public static bool operator ==(Object a, Object b) =>
            IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj && this == obj;

        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
    }

    public class Component : Object
    {
        /// <summary>Each component here lives on a GameObject of its own.</summary>
        public GameObject gameObject { get; }

        public Component()
        {
            gameObject = new GameObject();
            gameObject.Components.Add(this);
        }
    }

    public class MonoBehaviour : Component { }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        public Il2CppArrayBase(T[] items) { _items = items; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
