/*
 * Shows or hides up to three spell indicators according to how many spell slots the current
 * research unlocks. The bar subscribes to the research object's Changed event and recomputes the
 * visible count on every change. It rebinds whenever GameManager's research instance differs from
 * the one it holds. Awake starts with every slot hidden, OnEnable and Start both bind, and
 * OnDisable unsubscribes. GetSpellIndicator hands out indicators by slot index so other code can
 * configure them.
 */
using UnityEngine;

[RequireComponent(typeof(CanvasGroup))]
public sealed class SpellBarUI : MonoBehaviour
{
    private const int MaxSpellSlots = 3;

    [SerializeField] private SpellIndicatorUI[] spellIndicators;
    private CanvasGroup canvasGroup;
    private ResearchData research;

    private void Awake()
    {
        EnsureReferences();
        SetVisibleSlotCount(0);
    }

    private void OnEnable()
    {
        // Binding here and again in Start covers the case where GameManager.Instance is not yet
        // set during OnEnable; the equality check in BindToGameManager keeps the second call from
        // subscribing twice.
        BindToGameManager();
    }

    private void Start()
    {
        BindToGameManager();
    }

    private void OnDisable()
    {
        Unbind();
    }

    private void BindToGameManager()
    {
        ResearchData nextResearch = GameManager.Instance != null
            ? GameManager.Instance.research
            : null;

        if (research != nextResearch)
        {
            Unbind();
            research = nextResearch;

            if (research != null)
                research.Changed += Refresh;
        }

        Refresh();
    }

    private void Unbind()
    {
        if (research != null)
            research.Changed -= Refresh;

        research = null;
    }

    private void Refresh()
    {
        int unlockedSlotCount = ArmyComposer.GetUnlockedSpellSlotCount(research);
        SetVisibleSlotCount(unlockedSlotCount);
    }

    private void SetVisibleSlotCount(int unlockedSlotCount)
    {
        EnsureReferences();

        // Counts outside 0..3 are clamped, so 5 shows three slots and -1 hides the whole bar.
        unlockedSlotCount = Mathf.Clamp(unlockedSlotCount, 0, MaxSpellSlots);

        canvasGroup.alpha = unlockedSlotCount > 0 ? 1f : 0f;
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;

        for (int i = 0; i < spellIndicators.Length; i++)
        {
            SpellIndicatorUI indicator = spellIndicators[i];

            if (indicator != null)
                indicator.gameObject.SetActive(i < unlockedSlotCount && i < MaxSpellSlots);
        }
    }

    private void EnsureReferences()
    {
        if (canvasGroup == null)
            canvasGroup = GetComponent<CanvasGroup>();

        if (spellIndicators == null || spellIndicators.Length == 0)
            spellIndicators = GetComponentsInChildren<SpellIndicatorUI>(true);
    }

    public SpellIndicatorUI GetSpellIndicator(int slotIndex)
    {
        EnsureReferences();

        if (slotIndex < 0 ||
            slotIndex >= spellIndicators.Length ||
            slotIndex >= MaxSpellSlots)
        {
            return null;
        }

        return spellIndicators[slotIndex];
    }
}
