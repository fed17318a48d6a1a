/*
 * Keeps one global map from a source EntityId to its DamageDealer, which lasts until Clear is
 * called. Registering a source again replaces its dealer, and a None id or a null dealer is
 * ignored.
 */
using System.Collections.Generic;
using UnityEngine;

public static class DamageDealerRegistry
{
    static readonly Dictionary<EntityId, DamageDealer> dealersBySource = new Dictionary<EntityId, DamageDealer>();

    public static void Register(EntityId sourceId, DamageDealer dealer)
    {
        if (sourceId == EntityId.None || dealer == null)
        {
            return;
        }
        dealersBySource[sourceId] = dealer;
    }

    public static bool TryGet(EntityId sourceId, out DamageDealer dealer)
    {
        return dealersBySource.TryGetValue(sourceId, out dealer);
    }

    public static void Clear()
    {
        dealersBySource.Clear();
    }
}
