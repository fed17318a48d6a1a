// Stand-in for Unity's Instantiate: copies a GameObject hierarchy with its components and their serialized fields
// (public and [SerializeField] fields, by Unity's serialization rules), remapping references inside the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        private static readonly object NotCopied = new object();

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so) return CloneScriptableObject(so);
            if (original is Material material) return new Material(material) { name = material.name + "(Clone)" };
            GameObject sourceRoot = original is GameObject g ? g : ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject cloneRoot = CloneHierarchy(sourceRoot, map);
            cloneRoot.name = sourceRoot.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component source && !(source is Transform)) CopyFields(source, pair.Value, map, true);
            }
            Transform t = cloneRoot.transform;
            Transform src = sourceRoot.transform;
            if (parent != null)
            {
                if (Object.IsNull(parent)) parent = null;
            }
            Vector3 worldPos = src.position;
            Quaternion worldRot = src.rotation;
            if (parent != null)
            {
                t.SetParent(parent, false);
                if (worldPositionStays && position == null)
                {
                    t.position = worldPos;
                    t.rotation = worldRot;
                }
            }
            if (position != null) t.position = position.Value;
            if (rotation != null) t.rotation = rotation.Value;
            Runtime.Activate(cloneRoot);
            return map[original];
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            bool rect = source.transform is RectTransform;
            var clone = rect ? new GameObject(source.name, typeof(RectTransform)) : new GameObject(source.name);
            clone.m_ActiveSelf = source.m_ActiveSelf;
            clone.tag = source.tag;
            clone.layer = source.layer;
            map[source] = clone;
            map[source.transform] = clone.transform;
            CopyTransform(source.transform, clone.transform);
            foreach (Component c in source.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_GameObject = clone;
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                clone.m_Components.Add(copy);
                if (copy is MonoBehaviour mb) Runtime.AddBehaviour(mb);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.m_Children)
            {
                GameObject childClone = CloneHierarchy(child.m_GameObject, map);
                childClone.transform.m_Parent = clone.transform;
                clone.transform.m_Children.Add(childClone.transform);
            }
            return clone;
        }

        private static void CopyTransform(Transform source, Transform target)
        {
            if (source is RectTransform sr && target is RectTransform tr)
            {
                tr.anchorMin = sr.anchorMin;
                tr.anchorMax = sr.anchorMax;
                tr.pivot = sr.pivot;
                tr.sizeDelta = sr.sizeDelta;
                tr.anchoredPosition = sr.anchoredPosition;
            }
            target.SetLocalPositionSilently(source.localPosition);
            target.localRotation = source.localRotation;
            target.localScale = source.localScale;
        }

        private static ScriptableObject CloneScriptableObject(ScriptableObject source)
        {
            var copy = (ScriptableObject)Activator.CreateInstance(source.GetType(), true);
            copy.name = source.name + "(Clone)";
            CopyFields(source, copy, null, false);
            Runtime.RegisterScriptableObject(copy);
            return copy;
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map, bool component)
        {
            foreach (FieldInfo field in SerializedFields.Of(source.GetType()))
            {
                object value = Copy(field.GetValue(source), field.FieldType, map);
                if (value != NotCopied) field.SetValue(target, value);
            }
        }

        /// <summary>
        /// Unity's Instantiate copies an event's persistent, inspector-set listeners with its other
        /// serialized data. Here every copied UnityEvent is a fresh empty instance of the same
        /// type, so those listeners are lost too.
        /// </summary>
        private static object Copy(object value, Type declared, Dictionary<Object, Object> map)
        {
            // A copied event is never null and keeps none of the runtime listeners.
            if (typeof(UnityEventBase).IsAssignableFrom(declared)) return Activator.CreateInstance(value?.GetType() ?? declared, true);
            // A null stays null here, even in a field of a [Serializable] class type. Unity's
            // serialization gives such a field a new default instance in the copy; only
            // [SerializeReference] fields can keep null in Unity.
            if (value == null) return null;
            if (value is Object o)
            {
                if (map != null && map.TryGetValue(o, out Object mapped)) return mapped;
                return o;
            }
            // The copy keeps the value's own runtime type. Unity's plain serialization stores a
            // field by its declared type, so a derived instance in a base-typed field comes back
            // as the base type there unless the field is [SerializeReference].
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal) return value;
            if (value is Delegate) return NotCopied;
            if (type.IsArray)
            {
                var array = (Array)value;
                Type element = type.GetElementType();
                Array copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object item = Copy(array.GetValue(i), element, map);
                    copy.SetValue(item == NotCopied ? null : item, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)value;
                var copy = (IList)Activator.CreateInstance(type);
                Type element = type.GetGenericArguments()[0];
                foreach (object item in list)
                {
                    object copied = Copy(item, element, map);
                    copy.Add(copied == NotCopied ? null : copied);
                }
                return copy;
            }
            if (!SerializedFields.IsSerializableType(type)) return NotCopied;
            if (type.IsValueType && SerializedFields.IsPlainValue(type)) return value;
            // Each occurrence is copied on its own, so two fields holding one object end up with
            // two separate copies. Unity does the same for plain serializable classes, but it
            // keeps that sharing for [SerializeReference] fields.
            object clone = type.IsValueType ? Activator.CreateInstance(type) : SerializedFields.Create(type);
            foreach (FieldInfo field in SerializedFields.Of(type))
            {
                object fieldValue = Copy(field.GetValue(value), field.FieldType, map);
                if (fieldValue != NotCopied) field.SetValue(clone, fieldValue);
            }
            return clone;
        }
    }

    /// <summary>Unity's serialization rules: which fields of a type are serialized (Instantiate and JsonUtility use them).</summary>
    internal static class SerializedFields
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> s_Plain = new Dictionary<Type, bool>();
        private static readonly Assembly StandInAssembly = typeof(Object).Assembly;

        internal static FieldInfo[] Of(Type type)
        {
            if (s_Fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var result = new List<FieldInfo>();
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                 && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(ValueType); t = t.BaseType)
            {
                chain.Insert(0, t);
            }
            foreach (Type t in chain)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsSerialized(field)) result.Add(field);
                }
            }
            cached = result.ToArray();
            s_Fields[type] = cached;
            return cached;
        }

        private static bool IsSerialized(FieldInfo field)
        {
            if (field.IsStatic || field.IsLiteral || field.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            bool standIn = field.DeclaringType.Assembly == StandInAssembly;
            if (field.IsInitOnly && !standIn) return false;
            if (!standIn && !field.IsPublic && field.GetCustomAttribute<SerializeField>() == null && field.GetCustomAttribute<SerializeReference>() == null) return false;
            return IsSerializableFieldType(field.FieldType, standIn);
        }

        private static bool IsSerializableFieldType(Type type, bool standIn)
        {
            if (type.IsArray) return type.GetArrayRank() == 1 && IsSerializableElement(type.GetElementType(), standIn);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableElement(type.GetGenericArguments()[0], standIn);
            return IsSerializableElement(type, standIn);
        }

        private static bool IsSerializableElement(Type type, bool standIn)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(type)) return true;
            if (typeof(Delegate).IsAssignableFrom(type) || typeof(UnityEventBase).IsAssignableFrom(type)) return standIn ? false : typeof(UnityEventBase).IsAssignableFrom(type);
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))) return false;
            return IsSerializableType(type);
        }

        internal static bool IsSerializableType(Type type)
        {
            if (type.IsInterface || type.IsAbstract || type.IsGenericTypeDefinition) return false;
            if (type.Assembly == StandInAssembly) return type.IsValueType || type.IsDefined(typeof(SerializableAttribute), false);
            if (type.Namespace != null && type.Namespace.StartsWith("System")) return false;
            return type.IsDefined(typeof(SerializableAttribute), false);
        }

        /// <summary>A struct with no reference-type fields: copying it by value is a full copy.</summary>
        internal static bool IsPlainValue(Type type)
        {
            if (s_Plain.TryGetValue(type, out bool plain)) return plain;
            plain = true;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type f = field.FieldType;
                if (!(f.IsPrimitive || f.IsEnum || (f.IsValueType && f != type && IsPlainValue(f)))) plain = false;
            }
            s_Plain[type] = plain;
            return plain;
        }

        internal static object Create(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        }
    }
}
