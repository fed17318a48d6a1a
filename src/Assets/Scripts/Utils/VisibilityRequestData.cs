/*
 * Plain struct, not an ECS component, that pairs an EntityId with its wanted visibility.
 */
using UnityEngine;
    public struct VisibilityRequestData
{
    public EntityId   instanceId;
    public bool       shouldBeVisible;
}
