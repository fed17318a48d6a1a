/*
 * ECS component that asks for an explosion at a position. It carries the amount, the source and
 * impact points, the faction to hit and the source's damage details. The fields from
 * sourceGameObjectInstanceID down match ProjectileData's by name and type.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
    public struct PositionExplosionRequest : IComponentData
    {
        public int amount;
        public float3 sourcePosition;
        public float3 impactPosition;
        public UnitFaction targetFaction;
        public EntityId sourceGameObjectInstanceID;
        public bool wasStrengthBuffed;
        public bool wasCritical;
        public bool isFireAttack;
        public DamageType mainDamageType;
        public bool hasSecondaryDamageType;
        public DamageType secondaryDamageType;
        public int rangerRicochetsRemaining;
        public int originalDamage;
    }
