using Unity.Entities;

/// <summary>
/// Authoring component that adds a reference to the source GameObject.
/// This allows ECS entities to reference their original GameObject for accessing non-ECS components.
/// Attach this to prefabs that will be converted to ECS entities.
/// </summary>
public class GameObjectReferenceAuthoring : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Baker that converts GameObjectReferenceAuthoring to GameObjectReference component.
    /// </summary>
    private class Baker : Baker<GameObjectReferenceAuthoring>
    {
        /// <summary>
        /// Stores the authoring object's entity id so runtime code can find the GameObject through
        /// EntityGameObjectMapper.
        /// </summary>
        public override void Bake(GameObjectReferenceAuthoring authoring)
        {
            // The Dynamic flag gives the entity a transform that can move at runtime.
            Entity entity = GetEntity(TransformUsageFlags.Dynamic);
            
            // Add reference to the source GameObject
            AddComponent(entity, new GameObjectReference
            {
                instanceId = authoring.gameObject.GetEntityId()
            });
        }
    }
}
