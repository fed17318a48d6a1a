/*
 * Holds the current KnightLogic in a scene-wide instance set in Awake, and raises
 * KnightLogicUpdated only when SetKnightLogic gets a value different from the current one.
 */
using System;
using UnityEngine;


public class UnitLogicManager : MonoBehaviour
{

    private KnightLogic currentKnightLogic;
    public event Action<KnightLogic> KnightLogicUpdated;
    public static UnitLogicManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    public KnightLogic GetCurrentKnightLogic()
    {
        return this.currentKnightLogic;
    }

    public void SetKnightLogic(KnightLogic newLogic)
    {
        // An equal value returns early, so listeners hear nothing when nothing changed.
        if (this.currentKnightLogic == newLogic)
            return;

        this.currentKnightLogic = newLogic;
        KnightLogicUpdated?.Invoke(this.currentKnightLogic);
        return;
    }
}
