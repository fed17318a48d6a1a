/*
 * Shows a single screen-space popup for one node sprite, filling in title, description, level, and
 * either costs or a status line, and sizes its height from that footer. Show records the sprite
 * and its world center; LateUpdate then places the popup next to that sprite each frame, picking
 * pivot sides from the sprite's screen position with hysteresis. Hide fades out over a quarter
 * second, while HideImmediately cuts off at once, and the popup hides itself whenever the skill
 * tree menu is closed. The node controller reads the static Instance through IsShowing to decide
 * highlights and hover sounds.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using TMPro;
using System.Collections;

/// <summary>
/// Displays name, description, level and costs for the hovered node.
/// </summary>
public class SkillTreeNodePopup : MonoBehaviour
{
    [Header("Layout")]
    [SerializeField] private Vector2 screenOffset = new Vector2(0, 20); // world → screen offset

    /// <summary>
    /// Dead band around screen center where the pivot keeps its previous side; at 0.05 it flips
    /// only below 0.45 or above 0.55.
    /// </summary>
    [SerializeField]
    [Range(0f, 0.2f)]
    private float pivotHysteresis = 0.05f;

    /// <summary>
    /// Total height is this plus the footer height, with the footer never below
    /// minimumFooterHeight.
    /// </summary>
    [SerializeField] float heightWithoutFooter = 250f;
    [SerializeField] float minimumFooterHeight = 50f;

    [Header("UI References")]
    [SerializeField] private RectTransform root;          // popup RectTransform
    [SerializeField] private Image icon;                  // icon
    [SerializeField] private TextMeshProUGUI titleText;   // big top text
    [SerializeField] private TextMeshProUGUI descriptionText; // description
    [SerializeField] private TextMeshProUGUI levelText; // level text
    [FormerlySerializedAs("xpText"), SerializeField] private TextMeshProUGUI statusText; // max level / unavailable status
    [SerializeField] private SkillTreeCurrencyPanel currencyPanel;

    [Header("Colors")]
    [SerializeField] private Color unaffordableColor = Color.red;

    /// <summary>
    /// Set to non-interactive with raycasts off in Awake, so the popup does not catch pointer input
    /// meant for the nodes beneath it.
    /// </summary>
    private CanvasGroup canvasGroup;

    /// <summary>
    /// The sprite that owns the popup; only it can hide it by sprite, and its world center is
    /// captured once in Show.
    /// </summary>
    private SpriteRenderer trackedSprite;
    private Vector3 trackedWorldPos;

    public static SkillTreeNodePopup Instance { get; private set; }

    private void Awake()
    {
        Instance = this;

        canvasGroup = GetComponent<CanvasGroup>();

        if (canvasGroup != null)
        {
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        root.gameObject.SetActive(false);
    }

    private void OnDisable()
    {
        HideImmediately();
    }

    private void LateUpdate()
    {
        if (!IsSkillTreeMenuActive())
        {
            HideImmediately();
            return;
        }

        // Runs after positions are final for the frame, and only while shown and tied to a sprite.
        if (!root.gameObject.activeSelf || trackedSprite == null) return;

        // Convert world position to screen
        Vector3 baseScreenPos = SkillTreeCamera.Camera.WorldToScreenPoint(trackedWorldPos);

        // Screenpos in %
        float normX = baseScreenPos.x / Screen.width;
        // Normalized screen position, 0 to 1 for points on screen.
        float normY = baseScreenPos.y / Screen.height;

        // smooth pivot switching  
        float pivotX = ResolvePivotAxis(normX, root.pivot.x);
        // Pivot 0 puts the popup to the right of or above the anchor, so it opens toward the
        // screen center.
        float pivotY = ResolvePivotAxis(normY, root.pivot.y);
        root.pivot = new Vector2(pivotX, pivotY);

        // directional offset
        float dirX = pivotX == 0f ? screenOffset.x : -screenOffset.x;
        // The offset points the way the popup extends; with (0, 20) and pivot Y 0 the popup is
        // lifted 20 units.
        float dirY = pivotY == 0f ? screenOffset.y : -screenOffset.y;

        // vertical anchor : popup, skill sprite
        float yAnchorWorld = pivotY == 0f ? trackedSprite.bounds.max.y : trackedSprite.bounds.min.y;
        Vector3 anchoredWorldPos = new Vector3(trackedWorldPos.x, yAnchorWorld, trackedWorldPos.z);
        Vector3 anchoredScreenPos = SkillTreeCamera.Camera.WorldToScreenPoint(anchoredWorldPos);

        // final position
        root.position = anchoredScreenPos + new Vector3(dirX, dirY, 0f);
    }

    /// <summary>
    /// Example: a value of 0.52 with current pivot 0 stays 0; 0.56 switches to 1.
    /// </summary>
    private float ResolvePivotAxis(float viewportValue, float currentPivot)
    {
        float lowThreshold = 0.5f - pivotHysteresis;
        float highThreshold = 0.5f + pivotHysteresis;

        if (viewportValue < lowThreshold)
            return 0f;

        if (viewportValue > highThreshold)
            return 1f;

        return currentPivot >= 0.5f ? 1f : 0f;
    }

    /// <summary>
    /// A non-forced request for the tracked sprite is a no-op. Switching from another sprite
    /// happens only when the new one's screen center is no farther from the pointer than the
    /// current one's. Forced calls refresh content without restarting the fade.
    /// </summary>
    public void Show(SkillNode node, SpriteRenderer sprite, bool forceUpdate = false)
    {
        if (!IsSkillTreeMenuActive())
        {
            HideImmediately();
            return;
        }

        if (trackedSprite == sprite && !forceUpdate) return;
        //ignore incoming request if we are not near enough to the new incoming requester
        if (trackedSprite != null && !forceUpdate)
        { 
            Vector3 mousePos = InputManager.Instance.GetPointerPosition();
            float pos = Vector3.Distance(SkillTreeCamera.Camera.WorldToScreenPoint(trackedSprite.bounds.center), mousePos);
            if (Vector3.Distance(SkillTreeCamera.Camera.WorldToScreenPoint(sprite.bounds.center), mousePos) > pos)
            {
                return;
            }
        }
        if(!forceUpdate)
        {
            StopAllCoroutines();
            StartCoroutine(AnimateFade(0f, 1f));
            canvasGroup.alpha = 0f;
        }
        CursorManager.Instance.SetCursor(CursorManager.CursorState.Clickable);
        trackedSprite = sprite;
        trackedWorldPos = trackedSprite.bounds.center;

        if (icon != null && node.icon != null)
            icon.sprite = node.icon;

        if (titleText != null)
            titleText.text = SkillDescriptionManager.Instance.GetTitle(node.nodeName);

        if (descriptionText != null)
            descriptionText.text = SkillDescriptionManager.Instance.GetDescription(node.nodeName);

        // Nodes without research show level 0 internally, but their level text stays empty.
        int lvl = 0;
        if (SkillNode.TryGetResearch(node.nodeName, out Research research))
            lvl = GameManager.Instance.research.GetLevel(research);
        if (levelText != null)
            levelText.text = SkillNode.TryGetResearch(node.nodeName, out _)
                ? $"{LocalizationHelper.GetLocalizedString("game.lvl")} {lvl}"
                : string.Empty;

        // One of three footers: a max-level status when the node can't be upgraded, a status line
        // when it has no purchasable currency, or the cost panel, whose returned height sizes the
        // footer.
        float footerHeight;
        if (!GameManager.Instance.research.CanUpgrade(node))
        {
            currencyPanel.Hide();
            if (statusText != null)
            {
                statusText.gameObject.SetActive(true);
                statusText.text = LocalizationHelper.GetAllCapsText(LocalizationHelper.GetLocalizedString("game.maxlevel"));
            }
            footerHeight = minimumFooterHeight;
        }
        else if (!node.HasPurchasableCurrencies())
        {
            currencyPanel.Hide();
            if (statusText != null)
            {
                statusText.gameObject.SetActive(true);
                statusText.text = LocalizationHelper.GetAllCapsText(LocalizationHelper.GetLocalizedString("notInDemo"));
            }
            footerHeight = minimumFooterHeight;
        }
        else
        {
            if (statusText != null)
            {
                statusText.gameObject.SetActive(false);
            }

            bool debugFree = DynamicSkillTree.Instance != null &&
                DynamicSkillTree.Instance.debugFreeSkills;
            footerHeight = currencyPanel.ShowCosts(
                node,
                GameManager.Instance.research,
                debugFree,
                unaffordableColor);
        }

        // Example: a 30-unit footer is raised to 50, giving 300; an 80-unit footer gives 330.
        root.SetSizeWithCurrentAnchors(
            RectTransform.Axis.Vertical,
            heightWithoutFooter + Mathf.Max(minimumFooterHeight, footerHeight));

        root.gameObject.SetActive(true);
    }

    /// <summary>
    /// Turns false as soon as Hide starts, even during the fade-out, because Hide clears
    /// trackedSprite first.
    /// </summary>
    public bool IsShowing(SpriteRenderer sprite)
    {
        return root.gameObject.activeSelf && trackedSprite == sprite;
    }

    /// <summary>
    /// Only the owning sprite can hide the popup; on an inactive object no coroutine can start, so
    /// it hides at once.
    /// </summary>
    public void Hide(SpriteRenderer sprite)
    {
        if (trackedSprite != sprite) return;

        if (!isActiveAndEnabled || !gameObject.activeInHierarchy)
        {
            HideImmediately(sprite);
            return;
        }

        trackedSprite = null;
        CursorManager.Instance?.SetCursor(CursorManager.CursorState.Default);
        StopAllCoroutines();

        StartCoroutine(AnimateFade(1f, 0f));
    }

    public void HideImmediately(SpriteRenderer sprite = null)
    {
        // A null sprite hides unconditionally; otherwise only the tracked sprite may hide the popup.
        if (sprite != null && trackedSprite != sprite) return;

        StopAllCoroutines();
        trackedSprite = null;
        CursorManager.Instance?.SetCursor(CursorManager.CursorState.Default);

        if (canvasGroup != null)
            canvasGroup.alpha = 0f;

        root.gameObject.SetActive(false);
    }

    private static bool IsSkillTreeMenuActive()
    {
        return GameMenuUI.Instance != null &&
               GameMenuUI.Instance.IsMenuActive(GameMenuUI.MenuType.Skilltree);
    }

    /// <summary>
    /// Fades over 0.25 s of scaled time; a fade to zero also deactivates the root at the end.
    /// </summary>
    private IEnumerator AnimateFade(float fromAlpha, float toAlpha)
    {
        float duration = 0.25f;
        float t = 0f;

        while (t < duration)
        {
            canvasGroup.alpha = Mathf.Lerp(fromAlpha, toAlpha, t / duration);
            t += Time.deltaTime;
            yield return null;
        }

        if (toAlpha == 0f)
        {
            canvasGroup.alpha = 0f;
            root.gameObject.SetActive(false);
        }
        canvasGroup.alpha = toAlpha;
    }
}
