using Unity.Entities;
using UnityEngine;

/// <summary>
/// Links an entity to the GameObject it was baked from (see EntityGameObjectMapper).
/// </summary>
public struct GameObjectReference : IComponentData
{
    public EntityId instanceId;
}
