/*
 * Drives how one skill tree node looks. The outline colour follows the node's research state,
 * while alpha and scale ease toward targets set by row hovering and by popup highlighting. Static
 * sets of hovered currency and defender rows are shared by every icon, and any real change to them
 * calls SkillTreeNodeController.MarkAllDirty. RefreshCachedVisualState recomputes the colour and
 * targets, and TickVisuals then eases toward them. InitWithSkillNode must run first, since it sets
 * the node, captures the base scale and registers the icon. Buying and refunding update research
 * data, play a sound, refresh an open popup and save the game.
 */
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;
using System;
using System.Collections.Generic;
/// <summary>
/// TryBuyFromController raises this after an upgrade, before the popup refresh and the save.
/// </summary>
public static class SkillNodeIconEvent {
    // directly notify subscribers instead of using UnityEvent
    public static Action<SkillNodeIcon> OnSkillNodeUpgraded;
}

/// <summary>
/// A skill tree node's visual. The SkillTreeNodeController drives its hover, popup and clicks
/// (left buys a level, right refunds); hovered currency and unit rows dim the nodes they don't concern.
/// </summary>
[DisallowMultipleComponent]
public class SkillNodeIcon : MonoBehaviour
{
    /// <summary>
    /// These sets are shared by all icons. While either one is non-empty, a node fades to
    /// filteredOutAlpha unless MatchesRowHighlightFilter finds a hovered row that concerns it.
    /// </summary>
    private static readonly HashSet<CurrencyType> hoveredCurrencyRows = new HashSet<CurrencyType>();
    private static readonly HashSet<DefenderType> hoveredDefenderRows = new HashSet<DefenderType>();
    /// <summary>
    /// Holds the icons whose purchase pulse is still running; UpdateRipples advances each one and
    /// removes it when its pulse ends.
    /// </summary>
    private static readonly List<SkillNodeIcon> ripplingIcons = new List<SkillNodeIcon>();
    /// <summary>
    /// Reused by every IsPointerOverUI call so that no new list is created each time.
    /// </summary>
    private static readonly List<RaycastResult> UiRaycastResults = new List<RaycastResult>();
    /// <summary>
    /// The node whose popup is showing; its icon's targetScale is highlightScale and every other
    /// icon's is 1.
    /// </summary>
    private static SkillNode highlightedNode;

    public static event Action<SkillNode> SkillNodeHoverEntered;
    public static event Action<SkillNode> SkillNodeHoverExited;

    /// <summary>
    /// Set in InitWithSkillNode. UpdateSprite, RefreshCachedVisualState and the buy path use it
    /// without a null check, so it must be set before they run.
    /// </summary>
    [NonSerialized] [HideInInspector]
    public SkillNode node;

    [Header("Sprites")]
    [SerializeField] private SpriteRenderer iconSprite;
    /// <summary>
    /// Also passed as the anchor to the popup's Show, Hide and IsShowing. Unlike iconSprite,
    /// ApplyColors uses it without a null check.
    /// </summary>
    public SpriteRenderer outlineSprite;

    [Header("State Colors")]
    [SerializeField] private Color purchasableColor = new Color(1f, 0.85f, 0.3f, 1f);
    [SerializeField] private Color activeColor = Color.white;
    [SerializeField] private Color lockedColor = new Color(0.45f, 0.45f, 0.45f, 1f);
    [SerializeField] private Color hiddenColor = new Color(0.2f, 0.2f, 0.2f, 1f);

    [Header("Interaction")]
    [Tooltip("Screen pixels the pointer may move between press and release for the press to count as a click.")]
    public float dragThreshold = 10f;
    [SerializeField] private UnityEngine.Audio.AudioResource hoverSound;
    [SerializeField] private UnityEngine.Audio.AudioResource upgradeSound;
    [SerializeField] private UnityEngine.Audio.AudioResource refundSound;

    [Header("Animation")]
    [Tooltip("Alpha of nodes that a hovered currency or unit row doesn't concern.")]
    [SerializeField, Range(0f, 1f)] private float filteredOutAlpha = 0.2f;
    /// <summary>
    /// Alpha units per second. At 4, fading from 1 to 0.2 takes 0.8 / 4 = 0.2 s.
    /// </summary>
    [SerializeField, Min(0.01f)] private float alphaSpeed = 4f;
    [SerializeField, Min(1f)] private float highlightScale = 1.15f;
    /// <summary>
    /// Scale units per second. At 2, growing from 1 to 1.15 takes 0.15 / 2 = 0.075 s.
    /// </summary>
    [SerializeField, Min(0.01f)] private float scaleSpeed = 2f;
    [SerializeField, Min(0.01f)] private float rippleDuration = 0.35f;
    [SerializeField, Min(0f)] private float rippleStrength = 0.3f;

    /// <summary>
    /// Captured once in InitWithSkillNode. Highlight and ripple multiply this value rather than the
    /// current localScale, so the effects never stack on each other.
    /// </summary>
    private Vector3 baseScale = Vector3.one;
    private Color stateColor = Color.white;
    private float alpha = 1f;
    private float targetAlpha = 1f;
    private float scale = 1f;
    private float targetScale = 1f;
    /// <summary>
    /// Starts at 0, where the ripple factor in ApplyScale is exactly 1.
    /// </summary>
    private float rippleTime;

    public static bool IsRowHighlightFilterActive => hoveredCurrencyRows.Count > 0 || hoveredDefenderRows.Count > 0;

    public float FilteredOutAlpha => filteredOutAlpha;

    /// <summary>
    /// Exact comparison works because Mathf.MoveTowards returns the target itself once it is within
    /// one step.
    /// </summary>
    public bool NeedsContinuousVisualUpdates => alpha != targetAlpha || scale != targetScale;

    public static void SetCurrencyRowHovered(CurrencyType currencyType, bool hovered)
    {
        // Add and Remove return false when nothing changes, so a repeated hover or unhover does
        // not mark every node dirty again.
        if (hovered ? hoveredCurrencyRows.Add(currencyType) : hoveredCurrencyRows.Remove(currencyType))
            SkillTreeNodeController.MarkAllDirty();
    }

    public static void SetDefenderRowHovered(DefenderType defenderType, bool hovered)
    {
        if (hovered ? hoveredDefenderRows.Add(defenderType) : hoveredDefenderRows.Remove(defenderType))
            SkillTreeNodeController.MarkAllDirty();
    }

    /// <summary>Enlarges the node whose popup is showing (null: none).</summary>
    public static void SetHoveredNodeHighlight(SkillNode skillNode)
    {
        // Returns early when the popup stays on the same node, so no icon is refreshed needlessly.
        if (highlightedNode == skillNode)
            return;

        SkillNode previous = highlightedNode;
        // Updated before either refresh, because RefreshHighlightScale compares each icon's node
        // with this field. The old node shrinks back to 1 and the new one grows.
        highlightedNode = skillNode;
        if (previous != null && previous.nodeObject != null)
            previous.nodeObject.RefreshHighlightScale();
        if (skillNode != null && skillNode.nodeObject != null)
            skillNode.nodeObject.RefreshHighlightScale();
    }

    /// <summary>Advances the pulse of freshly bought nodes.</summary>
    public static void UpdateRipples()
    {
        // Iterates backwards so that RemoveAt does not skip the element after a removed one.
        for (int i = ripplingIcons.Count - 1; i >= 0; i--)
        {
            SkillNodeIcon icon = ripplingIcons[i];
            // Unity's null check also catches destroyed icons, which are dropped here.
            if (icon == null)
            {
                ripplingIcons.RemoveAt(i);
                continue;
            }

            // Uses unscaled time, so the pulse still runs when the time scale is 0. The clamp
            // makes the last step land exactly on rippleDuration, where sin(pi) puts the scale
            // back at about its base.
            icon.rippleTime = Mathf.Min(icon.rippleTime + Time.unscaledDeltaTime, icon.rippleDuration);
            icon.ApplyScale();
            if (icon.rippleTime >= icon.rippleDuration)
                ripplingIcons.RemoveAt(i);
        }
    }

    public static bool IsPointerOverUI()
    {
        // With no event system or cursor manager this returns false, so the pointer counts as not
        // over UI.
        if (EventSystem.current == null || CursorPositionManager.Instance == null)
            return false;

        PointerEventData pointerData = new PointerEventData(EventSystem.current)
        {
            position = CursorPositionManager.Instance.GetCursorPosition()
        };
        // Raycasts at the position from CursorPositionManager rather than the raw mouse position;
        // any hit at all counts as over UI.
        EventSystem.current.RaycastAll(pointerData, UiRaycastResults);
        return UiRaycastResults.Count > 0;
    }

    private void OnDestroy()
    {
        // Clears the controller registration, the ripple entry and the highlight, so none of them
        // keeps pointing at a destroyed icon.
        SkillTreeNodeController.Unregister(this);
        ripplingIcons.Remove(this);
        // Clears the highlight only when it is this icon's node; node can still be null if
        // InitWithSkillNode never ran.
        if (node != null && highlightedNode == node)
            highlightedNode = null;
    }

    public void InitWithSkillNode(SkillNode skillNode)
    {
        node = skillNode;
        // Reads the transform's current scale as the base, so that scale must already be final
        // when this runs.
        baseScale = transform.localScale;
        SkillTreeNodeController.Register(this);
        UpdateSprite();
    }

    public void UpdateSprite()
    {
        if (iconSprite != null)
            iconSprite.sprite = node.icon;

        // Marks this icon dirty with the controller after the sprite swap.
        SkillTreeNodeController.MarkDirty(this);
    }

    public void RefreshCachedVisualState()
    {
        stateColor = GetStateColor(GameManager.Instance.research);
        // For example, if only the gold row is hovered and the node costs only gems, no row
        // matches, so targetAlpha is 0.2.
        targetAlpha = IsRowHighlightFilterActive && !MatchesRowHighlightFilter() ? filteredOutAlpha : 1f;
        targetScale = node == highlightedNode ? highlightScale : 1f;
        // Colours change at once with the current alpha; alpha and scale then ease toward their
        // new targets in TickVisuals.
        ApplyColors();
    }

    /// <summary>Moves alpha and scale toward their targets; false once both are reached.</summary>
    public bool TickVisuals(float dt, out bool changedAlpha)
    {
        float previousAlpha = alpha;
        // With dt 0.016 and alphaSpeed 4 each step is 0.064, so fading from 1 to 0.2 takes 13
        // ticks.
        alpha = Mathf.MoveTowards(alpha, targetAlpha, alphaSpeed * dt);
        scale = Mathf.MoveTowards(scale, targetScale, scaleSpeed * dt);
        // Reports whether the alpha actually moved this tick. Colours and scale are reapplied on
        // every tick regardless.
        changedAlpha = alpha != previousAlpha;
        ApplyColors();
        ApplyScale();
        return NeedsContinuousVisualUpdates;
    }

    public void ShowPopupFromController()
    {
        SkillTreeNodePopup.Instance?.Show(node, outlineSprite);
    }

    public void ClosePopupFromController()
    {
        SkillTreeNodePopup.Instance?.Hide(outlineSprite);
    }

    public void PlayHoverSoundFromController()
    {
        AudioManager.Instance?.PlayUISound(hoverSound);
    }

    public void SetHoveredFromController(bool hovered)
    {
        if (hovered)
            SkillNodeHoverEntered?.Invoke(node);
        else
            SkillNodeHoverExited?.Invoke(node);
    }

    public void TryBuyFromController()
    {
        ResearchData research = GameManager.Instance.research;
        DynamicSkillTree skillTree = DynamicSkillTree.Instance;
        // Checks three gates in order: the node is unlocked, the cost is affordable, and research
        // allows another level. If any gate fails, nothing changes.
        if (!node.isUnlocked || !skillTree.CanAffordSkill(node, research) || !research.CanUpgrade(node))
            return;

        research.UpgradeSkillNode(node);
        // Charges the cost of the level just bought.
        skillTree.SpendSkillCurrencies(node, research);
        // Unlock states are recomputed only after the upgrade and the charge, so they see the new
        // level.
        skillTree.SetUnlockBasedOnResearchData(research);

        AudioManager.Instance?.PlayUISound(upgradeSound);
        // Resetting rippleTime restarts a pulse that is already running; the Contains check keeps
        // the icon in the list only once.
        rippleTime = 0f;
        if (!ripplingIcons.Contains(this))
            ripplingIcons.Add(this);

        SkillNodeIconEvent.OnSkillNodeUpgraded?.Invoke(this);
        RefreshPopup();
        // Each purchase is saved immediately.
        GameManager.Instance.Save();
    }

    public void TryRefundFromController()
    {
        // A result of 0 ends the refund here, with no sound, popup refresh or save.
        if (DynamicSkillTree.Instance.RefundSkillAndInvalidDependents(node, GameManager.Instance.research) == 0)
            return;

        AudioManager.Instance?.PlayUISound(refundSound);
        RefreshPopup();
        GameManager.Instance.Save();
    }

    private void RefreshHighlightScale()
    {
        targetScale = node == highlightedNode ? highlightScale : 1f;
        // Uses the same targetScale rule as RefreshCachedVisualState, then tells the controller so
        // the icon's animation registration can change.
        SkillTreeNodeController.RefreshAnimationRegistration(this);
    }

    private void RefreshPopup()
    {
        // Re-shows the popup only if it is already anchored on this icon's outline, so buying a
        // node never opens a closed popup.
        if (SkillTreeNodePopup.Instance != null && SkillTreeNodePopup.Instance.IsShowing(outlineSprite))
            SkillTreeNodePopup.Instance.Show(node, outlineSprite, true);
    }

    private Color GetStateColor(ResearchData research)
    {
        // Checks in priority order: hidden, then purchasable, then active or locked. A visible
        // node that is unlocked, upgradable and affordable shows purchasableColor even when it is
        // already active.
        if (!node.isVisible)
            return hiddenColor;

        if (node.isUnlocked && research.CanUpgrade(node) && DynamicSkillTree.Instance.CanAffordSkill(node, research))
            return purchasableColor;

        return node.isActive ? activeColor : lockedColor;
    }

    private bool MatchesRowHighlightFilter()
    {
        foreach (SkillNodeCurrency currency in node.currencies)
        {
            // Zero-cost entries are skipped, so a node listing gold at cost 0 does not match a
            // hovered gold row.
            if (currency.cost <= 0)
                continue;
            if (hoveredCurrencyRows.Contains(currency.type))
                return true;
            // A skill-point currency also maps to a defender, so hovering a defender row matches
            // nodes paid in that defender's points.
            if (SkillPointTypeHelper.TryFromCurrencyType(currency.type, out SkillPointType skillPointType) &&
                hoveredDefenderRows.Contains(SkillPointTypeHelper.ToDefenderType(skillPointType)))
                return true;
        }

        // Second pass, run only when a defender row is hovered: the node matches if its research
        // affects a hovered defender. Nodes with no research entry do not match.
        if (hoveredDefenderRows.Count == 0 || !SkillNode.TryGetResearch(node.nodeName, out Research research))
            return false;

        foreach (DefenderType defenderType in DefenderResearchApplicator.GetAffectedDefenderTypes(research))
        {
            if (hoveredDefenderRows.Contains(defenderType))
                return true;
        }

        return false;
    }

    private void ApplyColors()
    {
        Color outlineColor = stateColor;
        // Alpha multiplies the state colour's own alpha, so a state colour that is already
        // translucent fades further.
        outlineColor.a *= alpha;
        outlineSprite.color = outlineColor;

        if (iconSprite != null)
        {
            // A hidden node shows only its outline, in hiddenColor, because its icon is disabled.
            iconSprite.enabled = node.isVisible;
            iconSprite.color = new Color(1f, 1f, 1f, alpha);
        }
    }

    private void ApplyScale()
    {
        // At rippleTime 0 the factor is 1. With strength 0.3 and duration 0.35 it peaks at 1.3 at
        // 0.175 s, which times a 1.15 highlight gives 1.495 times baseScale.
        float ripple = 1f + rippleStrength * Mathf.Sin(Mathf.PI * rippleTime / rippleDuration);
        transform.localScale = baseScale * (scale * ripple);
    }
}
