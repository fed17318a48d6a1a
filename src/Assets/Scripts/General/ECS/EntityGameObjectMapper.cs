using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Maps GameObject entity ids to GameObjects for callback execution.
/// This is a bridge between the ECS system and traditional GameObject-based callbacks.
/// </summary>
public static class EntityGameObjectMapper
{
    /// <summary>
    /// The map is static, so entries outlive scenes until they are unregistered or Clear is called.
    /// </summary>
    private static readonly Dictionary<EntityId, GameObject> _instanceIdToGameObject = new Dictionary<EntityId, GameObject>();
    
    /// <summary>
    /// Registers a GameObject reference for use in ECS systems.
    /// </summary>
    /// <param name="gameObject">The GameObject instance to register.</param>
    public static void RegisterGameObject(GameObject gameObject)
    {
        // Null input is ignored.
        if (gameObject == null)
            return;

        // The indexer overwrites, so registering the same object twice leaves a single entry.
        _instanceIdToGameObject[gameObject.GetEntityId()] = gameObject;
    }

    /// <summary>
    /// Unregisters a GameObject reference. Should be called when GameObject is destroyed.
    /// </summary>
    /// <param name="gameObject">The GameObject instance to unregister.</param>
    public static void UnregisterGameObject(GameObject gameObject)
    {
        if (gameObject == null)
            return;

        // Removing an id that is not registered does nothing.
        _instanceIdToGameObject.Remove(gameObject.GetEntityId());
    }

    /// <summary>
    /// Attempts to retrieve a registered GameObject by its entity id.
    /// </summary>
    /// <param name="instanceId">The GameObject's entity id.</param>
    /// <param name="gameObject">The retrieved GameObject if found.</param>
    /// <returns>True if the GameObject is registered; false otherwise.</returns>
    public static bool TryGetGameObject(EntityId instanceId, out GameObject gameObject)
    {
        // When the id is absent, this returns false and gameObject is null.
        return _instanceIdToGameObject.TryGetValue(instanceId, out gameObject);
    }
    
    /// <summary>
    /// Attempts to retrieve a registered GameObject from the GameObjectReference component.
    /// </summary>
    /// <param name="reference">The entity's GameObjectReference component.</param>
    /// <param name="gameObject">The retrieved GameObject if found.</param>
    /// <returns>True if the GameObject is registered; false otherwise.</returns>
    public static bool TryGetGameObject(GameObjectReference reference, out GameObject gameObject)
    {
        return TryGetGameObject(reference.instanceId, out gameObject);
    }
    
    /// <summary>
    /// Clears all registered GameObject references.
    /// </summary>
    public static void Clear()
    {
        _instanceIdToGameObject.Clear();
    }
}
