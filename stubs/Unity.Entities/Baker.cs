// Stand-in for Unity.Entities baking: Baker<T> turns an authoring component into entity components; Baking.Bake (a stand-in hook for the player) runs the bakers of a GameObject's components into a world.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.StandIn;

namespace Unity.Entities
{
    [Flags]
    public enum TransformUsageFlags
    {
        None = 0,
        Renderable = 1,
        Dynamic = 2
    }

    public abstract class IBaker
    {
        internal EntityManager m_Manager;
        internal GameObject m_GameObject;

        internal abstract void BakeComponent(Component authoring);

        /// <summary>The entity of the GameObject being baked; Dynamic gives it a LocalTransform from the GameObject's transform.</summary>
        public Entity GetEntity(TransformUsageFlags flags) => GetEntity(m_GameObject, flags);

        /// <summary>The entity of another GameObject (baked on first use; a prefab's entity carries the Prefab tag).</summary>
        public Entity GetEntity(GameObject authoring, TransformUsageFlags flags)
        {
            Entity entity = Baking.Bake(m_Manager, authoring);
            if ((flags & TransformUsageFlags.Dynamic) != 0 && !m_Manager.HasComponent<LocalTransform>(entity))
            {
                Transform transform = authoring.transform;
                m_Manager.AddComponentData(entity, LocalTransform.FromPositionRotationScale(
                    transform.localPosition, transform.localRotation, transform.localScale.x));
            }
            return entity;
        }

        public void AddComponent<T>(Entity entity, in T component) where T : struct, IComponentData => m_Manager.AddComponentData(entity, component);

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct, IBufferElementData => m_Manager.AddBuffer<T>(entity);
    }

    public abstract class Baker<TAuthoringType> : IBaker where TAuthoringType : Component
    {
        public abstract void Bake(TAuthoringType authoring);

        internal override void BakeComponent(Component authoring) => Bake((TAuthoringType)authoring);
    }

    /// <summary>Stand-in hook: what Unity does at build time in a subscene, done when the player asks.</summary>
    public static class Baking
    {
        /// <summary>The GameObject's entity in that world: made once, then each baker of each of its components runs on it. A prefab's entity gets the Prefab tag.</summary>
        public static Entity Bake(EntityManager manager, GameObject gameObject)
        {
            Dictionary<GameObject, Entity> baked = manager.m_Store.baked;
            if (baked.TryGetValue(gameObject, out Entity entity) && manager.Exists(entity)) return entity;
            entity = manager.CreateEntity();
            baked[gameObject] = entity;
            if (Runtime.IsAsset(gameObject)) manager.AddComponent<Prefab>(entity);
            foreach (Component component in gameObject.m_Components.ToArray())
            {
                foreach (Type bakerType in BakerTypes(component.GetType()))
                {
                    var baker = (IBaker)Activator.CreateInstance(bakerType, true);
                    baker.m_Manager = manager;
                    baker.m_GameObject = gameObject;
                    baker.BakeComponent(component);
                }
            }
            return entity;
        }

        private static Dictionary<Type, List<Type>> s_Bakers;

        private static IEnumerable<Type> BakerTypes(Type authoringType)
        {
            if (s_Bakers == null)
            {
                s_Bakers = new Dictionary<Type, List<Type>>();
                foreach (Type type in World.LoadedTypes().Where(t => !t.IsAbstract && typeof(IBaker).IsAssignableFrom(t)))
                {
                    Type baseType = type.BaseType;
                    while (!baseType.IsGenericType || baseType.GetGenericTypeDefinition() != typeof(Baker<>)) baseType = baseType.BaseType;
                    Type authoring = baseType.GetGenericArguments()[0];
                    if (!s_Bakers.TryGetValue(authoring, out List<Type> list)) s_Bakers[authoring] = list = new List<Type>();
                    list.Add(type);
                }
            }
            return s_Bakers.TryGetValue(authoringType, out List<Type> bakers) ? bakers : Enumerable.Empty<Type>();
        }
    }
}
