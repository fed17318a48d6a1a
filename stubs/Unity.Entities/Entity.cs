// Stand-in for Unity.Entities' basic types: Entity (index and version), the component marker interfaces, the Prefab tag and ComponentType.
using System;

namespace Unity.Entities
{
    public interface IComponentData
    {
    }

    public interface IBufferElementData
    {
    }

    /// <summary>Marks a prefab entity: queries skip it and Instantiate's copies lose it.</summary>
    public struct Prefab : IComponentData
    {
    }

    public struct Entity : IEquatable<Entity>, IComparable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => default;

        public static bool operator ==(Entity lhs, Entity rhs) => lhs.Index == rhs.Index && lhs.Version == rhs.Version;
        public static bool operator !=(Entity lhs, Entity rhs) => !(lhs == rhs);

        public bool Equals(Entity other) => this == other;
        public override bool Equals(object obj) => obj is Entity other && this == other;
        public override int GetHashCode() => HashCode.Combine(Index, Version);
        public int CompareTo(Entity other) => Index != other.Index ? Index.CompareTo(other.Index) : Version.CompareTo(other.Version);
        public override string ToString() => this == Null ? "Entity.Null" : $"Entity({Index}:{Version})";
    }

    public struct ComponentType
    {
        internal Type m_Type;

        /// <summary>
        /// Only the type is kept here, so a ReadOnly type equals the implicit read-write one from a
        /// Type. The real ComponentType also records the access mode.
        /// </summary>
        public static ComponentType ReadOnly<T>() => ReadOnly(typeof(T));
        public static ComponentType ReadOnly(Type type) => new ComponentType { m_Type = type };

        public static implicit operator ComponentType(Type type) => new ComponentType { m_Type = type };

        public override string ToString() => m_Type.Name;
    }
}
