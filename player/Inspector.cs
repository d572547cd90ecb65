/*
 * Reflection helpers that read and write any instance field by name, walking up through base
 * classes. Small builders create child GameObjects and Buttons and attach click listeners, so
 * scenes can be assembled in code.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityStandIn;

namespace MoxiPlayer
{
    /// <summary>What a scene's inspector holds: serialized references (private ones too) and button handlers.</summary>
    public static class Inspector
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static void Set(object target, string field, object value)
        {
            // Using DeclaredOnly on each type in turn reaches private fields of base classes,
            // which a single GetField call on the derived type would miss. The most derived match
            // wins.
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, Any | BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(target, value); return; }
            }
            // When no type has the field, this throws with a message of the form
            // "TypeName.fieldName".
            throw new MissingFieldException(target.GetType().Name, field);
        }

        public static T Get<T>(object target, string field)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, Any | BindingFlags.DeclaredOnly);
                // The cast throws InvalidCastException when the stored value is not a T.
                if (f != null) return (T)f.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        /// <summary>The component's placeholders now, so that the scene can wire them while it loads.</summary>
        public static T Filled<T>(T c) where T : Component
        {
            Engine.FillSerializedFields(c);
            return c;
        }

        public static GameObject Child(Component parent, string name) => Child(parent.gameObject, name);
        public static GameObject Child(GameObject parent, string name)
        {
            var g = new GameObject(name);
            // With worldPositionStays false, the new object's local position, rotation and scale
            // stay at their defaults under the parent.
            g.transform.SetParent(parent.transform, false);
            return g;
        }

        public static Button Button(GameObject parent, string name, UnityAction onClick)
        {
            var b = Child(parent, name).AddComponent<Button>();
            b.onClick.AddListener(onClick);
            return b;
        }

        public static void OnClick(Button button, UnityAction onClick) => button.onClick.AddListener(onClick);

        /// <summary>Moves widgets (each with the panel it stands in) into a parent panel.</summary>
        public static void Into(GameObject parent, params Component[] widgets)
        {
            foreach (var w in widgets)
            {
                // A widget whose parent is named after it plus " panel" moves together with that
                // panel, e.g. "vmcToggle" under "vmcToggle panel". A panel passed in directly
                // moves on its own.
                var t = w.transform.parent != null && w.transform.parent.name == w.name + " panel" ? w.transform.parent : w.transform;
                t.SetParent(parent.transform, false);
            }
        }
    }

    class MissingFieldException : System.Exception
    {
        public MissingFieldException(string type, string field) : base(type + "." + field) { }
    }
}
