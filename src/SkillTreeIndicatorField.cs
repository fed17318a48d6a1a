/*
 * Shows pooled images at the padded edge of a UI rectangle, pointing toward skill nodes that are
 * upgradable and affordable but project outside that rectangle while in front of the world camera.
 * Each LateUpdate makes two passes. The first walks every tree node and places an indicator for
 * each qualifying node on the ray from the field's screen-centre point to the node. The second
 * fades every active indicator toward shown or hidden and returns fully hidden ones to a stack
 * pool. Affordability is cached in a set that is refreshed at most once per unscaled second.
 * Disabling, or losing any dependency, returns every indicator at once without a fade.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class SkillTreeIndicatorField : MonoBehaviour
{
    [Header("Scene References")]
    [SerializeField] private RectTransform fieldRect;
    [SerializeField] private RectTransform indicatorPrefab;

    [Header("Indicator")]
    [SerializeField, Min(0f)] private float edgePadding = 16f;
    [SerializeField] private bool rotateTowardSkill = true;
    [Tooltip("Degrees added to the direction angle. Use -90 when the image points up.")]
    [SerializeField] private float rotationOffset = -90f;
    [Tooltip("Distance the indicator moves back and forth along its target line.")]
    [SerializeField, Min(0f)] private float movementDistance = 8f;
    [Tooltip("Number of complete back-and-forth cycles per second.")]
    [SerializeField, Min(0f)] private float movementCyclesPerSecond = 1f;
    [Tooltip("Seconds used to fade an indicator in or out.")]
    [SerializeField, Min(0f)] private float fadeDuration = 0.2f;

    [Header("Pool")]
    [SerializeField, Min(0)] private int initialPoolSize = 4;

    /// <summary>
    /// Unscaled seconds between affordability refreshes, so an indicator can appear or disappear up
    /// to this long after affordability changes.
    /// </summary>
    private const float AffordabilityCheckInterval = 1f;

    /// <summary>
    /// Per-node state. A node is active while it is in activeIndicators, and ReturnIndicator
    /// removes it from all four maps together.
    /// </summary>
    private readonly Dictionary<SkillNode, RectTransform> activeIndicators =
        new Dictionary<SkillNode, RectTransform>();
    private readonly Dictionary<SkillNode, float> movementPhases =
        new Dictionary<SkillNode, float>();
    private readonly Dictionary<SkillNode, float> fadeAmounts =
        new Dictionary<SkillNode, float>();
    private readonly Dictionary<SkillNode, Color> indicatorColors =
        new Dictionary<SkillNode, Color>();
    /// <summary>
    /// Hidden indicators for reuse. It can hold null or destroyed entries, which GetIndicator
    /// discards.
    /// </summary>
    private readonly Stack<RectTransform> indicatorPool = new Stack<RectTransform>();
    /// <summary>
    /// Rebuilt each frame in the first pass; the second pass reads it to pick each fade target.
    /// </summary>
    private readonly HashSet<SkillNode> requiredIndicators = new HashSet<SkillNode>();
    private readonly HashSet<SkillNode> affordableNodes = new HashSet<SkillNode>();
    /// <summary>
    /// Nodes to release are gathered here and returned after the loop, because removing Dictionary
    /// entries while enumerating it throws.
    /// </summary>
    private readonly List<SkillNode> releaseBuffer = new List<SkillNode>();

    private Canvas rootCanvas;
    private bool poolInitialized;
    /// <summary>
    /// A value of zero means a refresh is due on the next update; ReturnAllIndicators resets it to
    /// zero.
    /// </summary>
    private float nextAffordabilityCheckTime;

    private void Awake()
    {
        if (fieldRect == null)
        {
            fieldRect = transform as RectTransform;
        }

        CacheCanvas();
        InitializePool();
    }

    private void OnEnable()
    {
        // Re-resolved on every enable so that a hierarchy change made while disabled uses the
        // current root canvas.
        CacheCanvas();
    }

    private void LateUpdate()
    {
        UpdateIndicators();
    }

    private void OnDisable()
    {
        ReturnAllIndicators();
    }

    private void CacheCanvas()
    {
        // The root canvas's render mode decides which camera the screen-to-local conversions use.
        Canvas canvas = fieldRect != null ? fieldRect.GetComponentInParent<Canvas>() : null;
        rootCanvas = canvas != null ? canvas.rootCanvas : null;
    }

    private void InitializePool()
    {
        // The flag is set only once references exist, so a call made while they are missing can
        // succeed on a later frame.
        if (poolInitialized || fieldRect == null || indicatorPrefab == null)
        {
            return;
        }

        poolInitialized = true;
        for (int i = 0; i < initialPoolSize; i++)
        {
            indicatorPool.Push(CreateIndicator());
        }
    }

    private void UpdateIndicators()
    {
        DynamicSkillTree skillTree = DynamicSkillTree.Instance;
        Camera worldCamera = SkillTreeCamera.Camera;
        ResearchData research =
            GameManager.Instance != null ? GameManager.Instance.research : null;

        // A missing dependency clears every indicator immediately, skipping the fade.
        if (fieldRect == null || indicatorPrefab == null || skillTree == null ||
            worldCamera == null || research == null)
        {
            ReturnAllIndicators();
            return;
        }

        InitializePool();
        RefreshAffordabilityIfDue(skillTree, research);
        Camera uiCamera = GetUiCamera();

        requiredIndicators.Clear();
        foreach (SkillNode node in skillTree.allNodes)
        {
            if (!IsIndicatorCandidate(node, research, affordableNodes))
            {
                continue;
            }

            Vector3 skillScreenPosition = worldCamera.WorldToScreenPoint(node.nodeObject.transform.position);
            // A z of zero or less means the node is behind the camera. A node inside the field is
            // already on view and needs no indicator.
            if (skillScreenPosition.z <= 0f ||
                RectTransformUtility.RectangleContainsScreenPoint(
                    fieldRect, skillScreenPosition, uiCamera))
            {
                continue;
            }

            requiredIndicators.Add(node);
            // A new indicator starts invisible, with a random phase in [0, 2π) so that several
            // indicators bob out of step.
            if (!activeIndicators.TryGetValue(node, out RectTransform indicator))
            {
                indicator = GetIndicator();
                if (indicator == null)
                {
                    // GetIndicator returns null when the prefab has no Image. The node stays
                    // required but gets no indicator this frame.
                    continue;
                }

                activeIndicators.Add(node, indicator);
                movementPhases[node] = Random.Range(0f, Mathf.PI * 2f);
                fadeAmounts[node] = 0f;
            }

            PositionIndicator(indicator, skillScreenPosition, uiCamera, movementPhases[node]);
            CacheNodeColor(node);
        }

        releaseBuffer.Clear();
        foreach (KeyValuePair<SkillNode, RectTransform> pair in activeIndicators)
        {
            SkillNode node = pair.Key;
            bool isRequired = requiredIndicators.Contains(node);
            float targetFade = isRequired ? 1f : 0f;
            // For example, with fadeDuration 0.2 and a 1/60 s frame, each step is about 0.083, so
            // a full fade takes 12 frames. A non-positive duration jumps in one frame.
            float maximumFadeChange = fadeDuration <= 0f
                ? 1f
                : Time.unscaledDeltaTime / fadeDuration;
            float fadeAmount = Mathf.MoveTowards(
                fadeAmounts[node], targetFade, maximumFadeChange);
            fadeAmounts[node] = fadeAmount;

            // Indicators that are fading out keep following their node and its colour until they
            // reach zero.
            if (!isRequired)
            {
                if (node?.nodeObject != null)
                {
                    Vector3 screenPosition =
                        worldCamera.WorldToScreenPoint(node.nodeObject.transform.position);
                    PositionIndicator(
                        pair.Value, screenPosition, uiCamera, movementPhases[node]);
                }

                CacheNodeColor(node);
            }

            ApplyIndicatorColor(pair.Value, node, fadeAmount);
            // Only nodes that are no longer required and fully faded are released. A node that is
            // required again while fading out keeps its indicator and fades back in.
            if (!isRequired && fadeAmount <= 0f)
            {
                releaseBuffer.Add(pair.Key);
            }
        }

        foreach (SkillNode node in releaseBuffer)
        {
            ReturnIndicator(node);
        }
    }

    private static bool IsIndicatorCandidate(
        SkillNode node, ResearchData research, HashSet<SkillNode> affordableNodes)
    {
        // The null checks come before member access. affordableNodes holds the last refresh, so
        // affordability may lag by up to one interval.
        return node != null && node.isUnlocked && node.isVisible &&
               !node.isVisibleHidden && node.HasPurchasableCurrencies() && research.CanUpgrade(node) &&
               affordableNodes.Contains(node) && node.nodeObject != null &&
               node.nodeObject.gameObject.activeInHierarchy;
    }

    private void RefreshAffordabilityIfDue(DynamicSkillTree skillTree, ResearchData research)
    {
        if (Time.unscaledTime < nextAffordabilityCheckTime)
        {
            return;
        }

        nextAffordabilityCheckTime = Time.unscaledTime + AffordabilityCheckInterval;
        affordableNodes.Clear();
        foreach (SkillNode node in skillTree.allNodes)
        {
            if (skillTree.CanAffordSkill(node, research))
            {
                affordableNodes.Add(node);
            }
        }
    }

    private void CacheNodeColor(SkillNode node)
    {
        // Without an outline sprite the last cached colour stays. A node that was never cached
        // gets no colour, because ApplyIndicatorColor returns early.
        if (node?.nodeObject != null && node.nodeObject.outlineSprite != null)
        {
            indicatorColors[node] = node.nodeObject.outlineSprite.color;
        }
    }

    private void ApplyIndicatorColor(RectTransform indicator, SkillNode node, float fadeAmount)
    {
        if (!indicator.TryGetComponent(out Image image) ||
            !indicatorColors.TryGetValue(node, out Color color))
        {
            return;
        }

        // The fade scales the outline's alpha: alpha 0.8 at a fade of 0.5 gives 0.4.
        color.a *= fadeAmount;
        image.color = color;
    }

    private void PositionIndicator(
        RectTransform indicator,
        Vector2 skillScreenPosition,
        Camera uiCamera,
        float movementPhase)
    {
        // The origin is the local point under the screen centre, not the rect's centre, so the
        // direction runs from the middle of the view toward the node.
        Vector2 screenCenter = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                fieldRect, screenCenter, uiCamera, out Vector2 fieldCenter))
        {
            fieldCenter = fieldRect.rect.center;
        }

        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                fieldRect, skillScreenPosition, uiCamera, out Vector2 localSkillPosition))
        {
            // If the node's screen point cannot be converted, the indicator keeps its previous
            // position.
            return;
        }

        Rect boundary = GetPaddedBoundary();
        // The ray must start inside the padded boundary for its intersection to land on the
        // boundary's edge.
        if (!boundary.Contains(fieldCenter))
        {
            fieldCenter = boundary.center;
        }

        Vector2 direction = localSkillPosition - fieldCenter;
        // A node projecting onto the origin has no direction, so the indicator is left unchanged.
        if (direction.sqrMagnitude <= Mathf.Epsilon)
        {
            return;
        }

        Vector2 edgePoint = GetRayRectangleIntersection(boundary, fieldCenter, direction);
        // At one cycle per second the sine swings through ±1 once each second. Positive values
        // push the indicator outward past the edge point, and negative values pull it inward.
        float cycle = Mathf.Sin(
            Time.unscaledTime * movementCyclesPerSecond * Mathf.PI * 2f + movementPhase);
        Vector2 movedPoint = edgePoint + direction.normalized * (cycle * movementDistance);
        // movedPoint is in fieldRect's local space, while indicator.position expects world space.
        Vector3 worldPosition = fieldRect.TransformPoint(movedPoint);
        indicator.position = worldPosition;

        if (rotateTowardSkill)
        {
            // Atan2 measures the angle from +x. Adding −90 turns an image that points up so that
            // it faces along the direction.
            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            indicator.localRotation = Quaternion.Euler(0f, 0f, angle + rotationOffset);
        }
    }

    private Rect GetPaddedBoundary()
    {
        Rect rect = fieldRect.rect;
        // Padding is capped at half the size so the boundary never inverts. For a width of 20 and
        // padding of 16, paddingX is 10 and the boundary's width is zero.
        float paddingX = Mathf.Min(edgePadding, rect.width * 0.5f);
        float paddingY = Mathf.Min(edgePadding, rect.height * 0.5f);

        return Rect.MinMaxRect(
            rect.xMin + paddingX,
            rect.yMin + paddingY,
            rect.xMax - paddingX,
            rect.yMax - paddingY);
    }

    private static Vector2 GetRayRectangleIntersection(
        Rect rect, Vector2 origin, Vector2 direction)
    {
        // Takes the smallest parametric distance to the sides the ray heads toward. For x 0..100,
        // y 0..50, origin (50,25) and direction (10,10), the x side gives 5 and the y side 2.5, so
        // the result is (75,50) on the top edge.
        float distance = float.PositiveInfinity;

        if (direction.x > 0f)
        {
            distance = Mathf.Min(distance, (rect.xMax - origin.x) / direction.x);
        }
        else if (direction.x < 0f)
        {
            distance = Mathf.Min(distance, (rect.xMin - origin.x) / direction.x);
        }

        if (direction.y > 0f)
        {
            distance = Mathf.Min(distance, (rect.yMax - origin.y) / direction.y);
        }
        else if (direction.y < 0f)
        {
            distance = Mathf.Min(distance, (rect.yMin - origin.y) / direction.y);
        }

        return origin + direction * distance;
    }

    private Camera GetUiCamera()
    {
        // RectTransformUtility expects a null camera for screen-space-overlay canvases.
        if (rootCanvas == null || rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
        {
            return null;
        }

        return rootCanvas.worldCamera;
    }

    private RectTransform GetIndicator()
    {
        // Destroyed or null entries are popped and dropped until a live one is found.
        while (indicatorPool.Count > 0)
        {
            RectTransform pooledIndicator = indicatorPool.Pop();
            if (pooledIndicator != null)
            {
                pooledIndicator.gameObject.SetActive(true);
                return pooledIndicator;
            }
        }

        RectTransform newIndicator = CreateIndicator();
        if (newIndicator != null)
        {
            newIndicator.gameObject.SetActive(true);
        }
        return newIndicator;
    }

    private RectTransform CreateIndicator()
    {
        // ApplyIndicatorColor needs an Image on the root. Without one this returns null, and
        // InitializePool may push those nulls, which GetIndicator later skips.
        if (indicatorPrefab.GetComponent<Image>() == null)
        {
            Debug.LogError(
                "Skill-tree indicator prefab needs an Image on its root.", this);
            return null;
        }

        // Parented under fieldRect and left inactive until GetIndicator activates it.
        RectTransform indicator = Instantiate(indicatorPrefab, fieldRect);
        indicator.name = indicatorPrefab.name + " (Pooled)";
        indicator.gameObject.SetActive(false);
        return indicator;
    }

    private void ReturnIndicator(SkillNode node)
    {
        // A node with no active indicator is ignored, so releasing it twice is harmless.
        if (!activeIndicators.Remove(node, out RectTransform indicator))
        {
            return;
        }

        movementPhases.Remove(node);
        fadeAmounts.Remove(node);
        indicatorColors.Remove(node);
        // If the indicator was destroyed, its node state is still cleared but nothing goes back to
        // the pool.
        if (indicator == null)
        {
            return;
        }

        indicator.gameObject.SetActive(false);
        indicatorPool.Push(indicator);
    }

    private void ReturnAllIndicators()
    {
        foreach (RectTransform indicator in activeIndicators.Values)
        {
            if (indicator != null)
            {
                indicator.gameObject.SetActive(false);
                indicatorPool.Push(indicator);
            }
        }

        activeIndicators.Clear();
        movementPhases.Clear();
        fadeAmounts.Clear();
        indicatorColors.Clear();
        requiredIndicators.Clear();
        affordableNodes.Clear();
        releaseBuffer.Clear();
        // Zero forces the next update to refresh affordability straight away.
        nextAffordabilityCheckTime = 0f;
    }

    private void OnValidate()
    {
        // In the editor, fills in fieldRect the same way Awake does.
        if (fieldRect == null)
        {
            fieldRect = transform as RectTransform;
        }
    }
}
