/*
 * ECS component that holds one projectile's flight, timing, targeting and damage state. flightMode
 * and targetMode are plain ints rather than enums. The target is kept both as an Entity and as a
 * GameObject EntityId. The fields from sourceGameObjectInstanceID to originalDamage match
 * PositionExplosionRequest by name and type.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
    public struct ProjectileData : IComponentData
    {
        public float3             targetPoint;
        public float3             startPoint;
        public float3             lastPosition;
        public float              speed;
        public int                damage;
        public float              arcHeight;
        public float              despawnDuration;
        public float              arriveThreshold;
        public float              hitRadius;
        public int                flightMode;
        public int                targetMode;
        public float              travelTime;
        public float              t;
        public bool               hasArrived;
        public bool               isInitialized;
        public float              despawnTimer;
        public Entity             targetEntity;
        public EntityId           targetGameObjectInstanceID;
        /// <summary>
        /// This flag is needed because targetFaction defaults to Defender, which is a valid
        /// faction, so without it an unset target could not be told apart.
        /// </summary>
        public bool               hasTargetFaction;
        public UnitFaction        targetFaction;
        public Entity             impactParticlePrefabEntity;
        public AttackType         attackType;
        public EntityId           sourceGameObjectInstanceID;
        public bool               wasStrengthBuffed;
        public bool               wasCritical;
        public bool               isFireAttack;
        public DamageType         mainDamageType;
        /// <summary>
        /// Without this flag an unset secondaryDamageType reads as Physical, the enum's zero value,
        /// and could not be told apart from a real Physical damage type.
        /// </summary>
        public bool               hasSecondaryDamageType;
        public DamageType         secondaryDamageType;
        public int                rangerRicochetsRemaining;
        public int                originalDamage;
    }
