/*
 * Holds one static list of shadow casters, shared through a read-only view. Register skips null
 * and duplicate entries, and PruneInvalidCasters drops entries that now compare equal to null.
 */
using System.Collections.Generic;
using UnityEngine;

public static class ShadowCasterRegistry
{
    private static readonly List<ShearedSpriteShadow> activeCasters = new List<ShearedSpriteShadow>(256);
    public static IReadOnlyList<ShearedSpriteShadow> ActiveCasters => activeCasters;

    public static void Register(ShearedSpriteShadow caster)
    {
        if (caster == null)
        {
            return;
        }

        // This is a linear scan, which keeps each caster listed at most once.
        if (activeCasters.Contains(caster))
        {
            return;
        }

        activeCasters.Add(caster);
    }

    public static void Unregister(ShearedSpriteShadow caster)
    {
        if (caster == null)
        {
            return;
        }

        activeCasters.Remove(caster);
    }

    public static void PruneInvalidCasters()
    {
        // The loop runs backwards so that RemoveAt does not shift indices that are still to be
        // visited.
        for (int i = activeCasters.Count - 1; i >= 0; i--)
        {
            if (activeCasters[i] == null)
            {
                activeCasters.RemoveAt(i);
            }
        }
    }
}
