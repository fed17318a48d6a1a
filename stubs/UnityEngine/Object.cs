// Stand-in for UnityEngine.Object: identity, names, "== null" after Destroy, Instantiate, Destroy and the Find family.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Gives each Object a rising instance id and makes a destroyed one compare equal to null and
    /// convert to false, while Instantiate, Destroy and the Find methods hand off to Cloner and
    /// Runtime.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public class Object
    {
        private static int s_NextInstanceId;

        internal readonly int m_InstanceID = ++s_NextInstanceId;
        internal bool m_Destroyed;
        private string m_Name;

        public virtual string name
        {
            // A destroyed object still reports its name here, where Unity throws.
            get => m_Name ?? string.Empty;
            set => m_Name = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public EntityId GetEntityId() => new EntityId(m_InstanceID);

        public override string ToString() => $"{name} ({GetType().FullName})";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => m_InstanceID;

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public static void Destroy(Object obj) => Runtime.Destroy(obj, 0f);

        public static void Destroy(Object obj, float t) => Runtime.Destroy(obj, t);

        public static void DontDestroyOnLoad(Object target) => Runtime.DontDestroyOnLoad(target);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Instantiate(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Cloner.Instantiate(original, parent, true, position, rotation);

        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, null, null);

        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, null, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
            => Cloner.Instantiate(original, null, true, position, rotation);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
            => Cloner.Instantiate(original, parent, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => First<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => First<T>(includeInactive);

        public static T FindFirstObjectByType<T>() where T : Object => First<T>(false);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => First<T>(findObjectsInactive == FindObjectsInactive.Include);

        public static T FindAnyObjectByType<T>() where T : Object => First<T>(false);

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => First<T>(findObjectsInactive == FindObjectsInactive.Include);

        public static T[] FindObjectsOfType<T>() where T : Object => Runtime.FindObjects<T>(false).ToArray();

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Runtime.FindObjects<T>(includeInactive).ToArray();

        /// <summary>
        /// The sort mode is ignored, so results come in Runtime's order; Unity sorts by instance id
        /// when asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Runtime.FindObjects<T>(false).ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Runtime.FindObjects<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();

        private static T First<T>(bool includeInactive) where T : Object
        {
            List<T> found = Runtime.FindObjects<T>(includeInactive);
            return found.Count > 0 ? found[0] : null;
        }
    }

    /// <summary>Unity's EntityId: the id of a live object (GetEntityId), None for none.</summary>
    [Serializable]
    public struct EntityId : IEquatable<EntityId>, IComparable<EntityId>
    {
        [SerializeField] private int m_Data;

        internal EntityId(int data) { m_Data = data; }

        public static EntityId None => default;

        public static bool operator ==(EntityId a, EntityId b) => a.m_Data == b.m_Data;
        public static bool operator !=(EntityId a, EntityId b) => a.m_Data != b.m_Data;
        public static implicit operator int(EntityId id) => id.m_Data;
        public static implicit operator EntityId(int id) => new EntityId(id);

        public bool Equals(EntityId other) => m_Data == other.m_Data;
        public int CompareTo(EntityId other) => m_Data.CompareTo(other.m_Data);
        public override bool Equals(object obj) => obj is EntityId other && Equals(other);
        public override int GetHashCode() => m_Data;
        public override string ToString() => m_Data.ToString();
    }
}
