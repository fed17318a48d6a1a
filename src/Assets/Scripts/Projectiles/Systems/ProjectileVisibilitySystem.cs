/*
 * Copies each pending projectile visibility request out of ECS with a Burst chunk job, then
 * applies it to the mapped GameObject on the main thread. OnUpdate sizes a persistent list to the
 * query's entity count and gives each chunk a starting index, so each chunk fills its own slice of
 * the list. It runs the job, waits for it, and then walks the list calling SetActive. The job also
 * queues removal of the request component into the end-of-simulation command buffer.
 */
using Unity.Entities;
using Unity.Collections;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Jobs;
using UnityEngine;
using Unity.Transforms;

/// <summary>
/// System that processes GameObject visibility request ECS components
/// and activates/deactivates the corresponding GameObjects.
/// </summary>
public partial class ProjectileVisibilitySystem : SystemBase
{
    private EndSimulationEntityCommandBufferSystem _ecbSystem;
    /// <summary>
    /// Allocated once and reused every frame; it holds one entry per matching entity, placed at
    /// that entity's position in the query.
    /// </summary>
    private NativeList<VisibilityRequestData> _visibilityRequests;
    private EntityQuery _visibilityQuery;
    
    protected override void OnCreate()
    {
        base.OnCreate();
        _ecbSystem = World.GetOrCreateSystemManaged<EndSimulationEntityCommandBufferSystem>();
        _visibilityRequests = new NativeList<VisibilityRequestData>(Allocator.Persistent);
        _visibilityQuery = GetEntityQuery(
            typeof(ProjectileVisibilityRequest),
            typeof(GameObjectReference)
        );
    }
    
    protected override void OnUpdate()
    {
        var ecb = _ecbSystem.CreateCommandBuffer();
        
        // Check if any entities need processing
        var entityCount = _visibilityQuery.CalculateEntityCount();
        // With no requests, the system returns before allocating the index array or scheduling
        // anything.
        if (entityCount == 0)
        {
            return;
        }
        
        // Prepare collection
        _visibilityRequests.Clear();
        // The new slots start uninitialized, and the job fills every one. For example, chunks of 3
        // and 5 entities get base indices 0 and 3, so together they write slots 0 to 7.
        _visibilityRequests.ResizeUninitialized(entityCount);
        var chunkBaseEntityIndices = _visibilityQuery.CalculateBaseEntityIndexArray(Allocator.TempJob);
        
        // Schedule Burst job to collect data from ECS
        var job = new CollectVisibilityRequestsChunkJob
        {
            VisibilityRequests = _visibilityRequests,
            ChunkBaseEntityIndices = chunkBaseEntityIndices,
            VisibilityType = GetComponentTypeHandle<ProjectileVisibilityRequest>(true),
            GameObjectRefType = GetComponentTypeHandle<GameObjectReference>(true),
            EntityType = GetEntityTypeHandle(),
            ECB = ecb.AsParallelWriter()
        };
        
        Dependency = job.Schedule(_visibilityQuery, Dependency);
        // The job must finish here because the loop below reads the list, and GameObjects can only
        // be changed on the main thread.
        Dependency.Complete();
        chunkBaseEntityIndices.Dispose();
        
        // Process visibility requests on main thread (GameObject manipulation)
        for (int i = 0; i < _visibilityRequests.Length; i++)
        {
            var request = _visibilityRequests[i];
            
            // A request whose instance id has no mapped GameObject is skipped without any error.
            if (EntityGameObjectMapper.TryGetGameObject(request.instanceId, out var go))
            {
                go.SetActive(request.shouldBeVisible);
            }
        }
        
        // This makes the command buffer system wait for the job before it plays back the queued
        // component removals.
        _ecbSystem.AddJobHandleForProducer(Dependency);
    }
    
    protected override void OnDestroy()
    {
        _visibilityRequests.Dispose();
        base.OnDestroy();
    }
}

/// <summary>
/// Chunk-based Burst job for collecting data from ECS on worker threads
/// </summary>
[BurstCompile]
public struct CollectVisibilityRequestsChunkJob : IJobChunk
{
    public NativeList<VisibilityRequestData> VisibilityRequests;
    [ReadOnly] public NativeArray<int> ChunkBaseEntityIndices;
    [ReadOnly] public ComponentTypeHandle<ProjectileVisibilityRequest> VisibilityType;
    [ReadOnly] public ComponentTypeHandle<GameObjectReference> GameObjectRefType;
    [ReadOnly] public EntityTypeHandle EntityType;
    public EntityCommandBuffer.ParallelWriter ECB;
    
    public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
    {
        // Get native arrays for each component in this chunk
        var visibilityRequests = chunk.GetNativeArray(ref VisibilityType);
        var gameObjectRefs = chunk.GetNativeArray(ref GameObjectRefType);
        var entities = chunk.GetNativeArray(EntityType);
        // Adding this base index to the entity's index within the chunk gives the entity's slot in
        // the shared list.
        var baseIndex = ChunkBaseEntityIndices[unfilteredChunkIndex];
        
        // Process all entities in this chunk
        for (int i = 0; i < chunk.Count; i++)
        {
            VisibilityRequests[baseIndex + i] = new VisibilityRequestData
            {
                instanceId = gameObjectRefs[i].instanceId,
                shouldBeVisible = visibilityRequests[i].shouldBeVisible
            };
            
            // Remove the visibility request component
            ECB.RemoveComponent<ProjectileVisibilityRequest>(unfilteredChunkIndex, entities[i]);
        }
    }
}
