/*
 * Base class for castable abilities: TryCast runs Cast only when CanCast allows it or the debug
 * flag is set, and CastOnceAt moves the spell before trying.
 */
using UnityEngine;

public abstract class Spell : MonoBehaviour
{
    [SerializeField] UnitFaction targetFaction = UnitFaction.Enemy;
    [SerializeField] private bool debug = false;

    public UnitFaction TargetFaction => targetFaction;
    protected virtual bool CanCast => true;

    public bool TryCast()
    {
        // The debug flag skips every CanCast check.
        if (!debug && !CanCast)
        {
            return false;
        }

        Cast();
        return true;
    }

    public virtual bool CastOnceAt(Vector3 worldPosition)
    {
        transform.position = worldPosition;
        return TryCast();
    }

    protected abstract void Cast();
}
