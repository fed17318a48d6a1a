/*
 * Read-only pair of a DamageDealer and a long damage amount.
 */
using UnityEngine;

public readonly struct DamageDealerResult
{
    public DamageDealer Dealer { get; }
    public long Damage { get; }

    public DamageDealerResult(DamageDealer dealer, long damage)
    {
        Dealer = dealer;
        Damage = damage;
    }
}
