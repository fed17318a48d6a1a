/*
 * CompendiumCell shows one enemy in a grid cell and is clickable only once that enemy's
 * elimination count is above zero. An enemy never eliminated is drawn at a quarter of its alpha,
 * with its own copy of the icon material set to strength 1. Clicks raise Selected, and pointer
 * entry raises AlertViewed while the alert is on. CompendiumDescription is a panel: Bind fades out
 * the previous enemy, writes the new name, localized description, count, icon and color, then
 * fades back in. A null enemy leaves the panel hidden. The two classes do not reference each
 * other.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public sealed class CompendiumCell : MonoBehaviour, IPointerEnterHandler
{
    /// <summary>
    /// Cached shader property ID: GetEnemyMaterialInstance only clones materials that expose it,
    /// and Initialize writes it.
    /// </summary>
    private static readonly int StrengthProperty = Shader.PropertyToID("_Strength");

    [SerializeField] private Button button;
    [SerializeField] private Image enemyImage;
    [SerializeField] private AlertIndicator alertIndicator;

    private Material enemyMaterialInstance;
    /// <summary>
    /// The Inspector tint is captured in Awake, so each Initialize multiplies from the original
    /// color instead of compounding earlier tints.
    /// </summary>
    private Color enemyImageBaseColor = Color.white;

    public EnemyDescription EnemyDescription { get; private set; }
    public long EliminationCount { get; private set; }
    public bool HasAlert { get; private set; }

    public event Action<CompendiumCell> Selected;
    public event Action<CompendiumCell> AlertViewed;

    private void Awake()
    {
        if (button == null)
            button = GetComponent<Button>();

        if (enemyImage != null)
            enemyImageBaseColor = enemyImage.color;

        // Cells start non-interactable until Initialize sees a positive elimination count.
        if (button != null)
            button.interactable = false;

        button?.onClick.AddListener(Select);
        // Creates this cell's material copy up front, so strength changes in Initialize never
        // touch the shared source material.
        GetEnemyMaterialInstance();
        // SetAlert only updates the indicator while active and enabled, so Awake applies whatever
        // HasAlert holds when it runs.
        alertIndicator?.SetActive(HasAlert);
    }

    private void OnDestroy()
    {
        button?.onClick.RemoveListener(Select);
        // The cloned material belongs to this cell, so it is destroyed with it; the source
        // material is left alone.
        if (enemyMaterialInstance != null)
            Destroy(enemyMaterialInstance);
    }

    public void Initialize(EnemyDescription enemyDescription, long eliminationCount, bool showAlert)
    {
        EnemyDescription = enemyDescription;
        // Negative counts clamp to 0, so such an enemy is treated as never eliminated.
        EliminationCount = Math.Max(0L, eliminationCount);
        // An alert is kept only for an eliminated enemy; with a count of 0 it is cleared even when
        // showAlert is true.
        SetAlert(showAlert && EliminationCount > 0L);
        if (button != null)
            button.interactable = EliminationCount > 0L;

        if (enemyImage != null)
        {
            enemyImage.sprite = enemyDescription != null ? enemyDescription.icon : null;
            float scale = enemyDescription != null ? enemyDescription.scale : 1f;
            // Icons are drawn at two thirds of the description's scale; for example scale 1.5
            // gives localScale 1 and scale 3 gives 2.
            enemyImage.rectTransform.localScale = Vector3.one * (scale / 1.5f);

            // Example: a white base tint times enemy color (1, 0.5, 0.5, 1) gives (1, 0.5, 0.5,
            // 1), and with 0 eliminations the alpha then drops to 0.25.
            Color imageColor = enemyImageBaseColor * (enemyDescription != null ? enemyDescription.color : Color.white);
            if (EliminationCount == 0L)
            {
                imageColor.a *= 0.25f;
            }

            enemyImage.color = imageColor;
        }

        Material material = GetEnemyMaterialInstance();
        if (material != null)
        {
            // Strength is 1 for an enemy never eliminated and 0.4 otherwise; SetMaterialDirty
            // makes the graphic pick up the new value.
            material.SetFloat(StrengthProperty, EliminationCount == 0L ? 1f : 0.4f);
            enemyImage.SetMaterialDirty();
        }
    }

    private void Select()
    {
        // Repeats the interactable rule, so a Select for an unset or uneliminated enemy is ignored
        // however it is triggered.
        if (EnemyDescription != null && EliminationCount > 0L)
            Selected?.Invoke(this);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // The cell never clears HasAlert itself, so AlertViewed fires on every pointer entry until
        // SetAlert(false) is called.
        if (EnemyDescription != null && EliminationCount > 0L && HasAlert)
            AlertViewed?.Invoke(this);
    }

    public void SetAlert(bool active)
    {
        HasAlert = active;
        if (isActiveAndEnabled)
            alertIndicator?.SetActive(active);
    }

    private void Reset()
    {
        // Editor callback on adding or resetting the component; fills the button from the same
        // GameObject.
        button = GetComponent<Button>();
    }

    /// <summary>
    /// Returns the cached copy, or clones the image's material once and assigns it back. Returns
    /// null when there is no image, no material, or no _Strength property; Initialize then skips
    /// the strength update.
    /// </summary>
    private Material GetEnemyMaterialInstance()
    {
        if (enemyMaterialInstance != null)
            return enemyMaterialInstance;

        if (enemyImage == null || enemyImage.material == null || !enemyImage.material.HasProperty(StrengthProperty))
            return null;

        enemyMaterialInstance = new Material(enemyImage.material)
        {
            name = enemyImage.material.name + " (" + name + ")"
        };
        enemyImage.material = enemyMaterialInstance;
        return enemyMaterialInstance;
    }
}

public sealed class CompendiumDescription : MonoBehaviour
{
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private TextMeshProUGUI enemyNameText;
    [SerializeField] private TextMeshProUGUI descriptionText;
    [SerializeField] private TextMeshProUGUI eliminationCountText;
    [SerializeField] private Image enemyImage;
    /// <summary>
    /// Seconds for each half of the cross-fade; 0 switches instantly.
    /// </summary>
    [SerializeField, Min(0f)] private float fadeDuration = 0.15f;

    /// <summary>
    /// Handle to the running SwitchDescription, kept so a new Bind can stop an unfinished
    /// transition.
    /// </summary>
    private Coroutine transitionRoutine;
    private Color enemyImageBaseColor = Color.white;
    /// <summary>
    /// Count written by the next ApplyBinding; Bind sets it before the coroutine starts.
    /// </summary>
    private long eliminationCount;

    public EnemyDescription EnemyDescription { get; private set; }

    private void Awake()
    {
        if (canvasGroup == null)
            canvasGroup = GetComponent<CanvasGroup>();

        if (enemyImage != null)
            enemyImageBaseColor = enemyImage.color;

        // The panel starts fully hidden and ignores input until a non-null Bind fades it in.
        SetCanvasGroupVisible(false);
    }

    /// <summary>
    /// displayedEliminationCount overrides the stored count; when it is null the count comes from
    /// GameManager progress, or 0 if that is unavailable.
    /// </summary>
    public void Bind(EnemyDescription enemyDescription, long? displayedEliminationCount = null)
    {
        // Stopping the old routine lets rapid selections restart from the current alpha instead of
        // running two fades at once.
        if (transitionRoutine != null)
            StopCoroutine(transitionRoutine);

        eliminationCount = displayedEliminationCount ?? GetEliminationCount(enemyDescription);
        transitionRoutine = StartCoroutine(SwitchDescription(enemyDescription));
    }

    private IEnumerator SwitchDescription(EnemyDescription enemyDescription)
    {
        if (canvasGroup != null)
        {
            // Input stays blocked for the whole transition.
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        // Fades out only when an enemy was already bound; on the first Bind the alpha is still 0
        // from Awake.
        if (canvasGroup != null && EnemyDescription != null)
            yield return FadeTo(0f);

        // Content is swapped while the panel is transparent.
        ApplyBinding(enemyDescription);

        if (enemyDescription != null)
        {
            yield return FadeTo(1f);
            // Restores interactable and raycast blocking once the fade-in ends.
            SetCanvasGroupVisible(true);
        }
        else
        {
            SetCanvasGroupVisible(false);
        }

        transitionRoutine = null;
    }

    private void ApplyBinding(EnemyDescription enemyDescription)
    {
        EnemyDescription = enemyDescription;

        if (enemyNameText != null)
            enemyNameText.text = enemyDescription != null ? enemyDescription.GetLocalizedName() : string.Empty;

        if (descriptionText != null)
            descriptionText.text = GetLocalizedDescription(enemyDescription);

        if (eliminationCountText != null)
            eliminationCountText.text = eliminationCount.ToString();

        if (enemyImage != null)
        {
            enemyImage.sprite = enemyDescription != null ? enemyDescription.icon : null;
            enemyImage.color = enemyImageBaseColor * (enemyDescription != null ? enemyDescription.color : Color.white);

            float scale = enemyDescription != null ? enemyDescription.scale : 1f;
            // Unlike the cell, the panel applies the description's scale unchanged.
            enemyImage.rectTransform.localScale = Vector3.one * scale;
        }
    }

    /// <summary>
    /// Linear fade on unscaled time, so it also runs while Time.timeScale is 0. For a 0.15 s
    /// duration, alpha is halfway at 0.075 s. The final assignment lands exactly on the target
    /// after the last partial frame.
    /// </summary>
    private IEnumerator FadeTo(float targetAlpha)
    {
        if (canvasGroup == null)
            yield break;

        float startAlpha = canvasGroup.alpha;
        if (fadeDuration <= 0f)
        {
            canvasGroup.alpha = targetAlpha;
            yield break;
        }

        for (float elapsed = 0f; elapsed < fadeDuration; elapsed += Time.unscaledDeltaTime)
        {
            canvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, elapsed / fadeDuration);
            yield return null;
        }

        canvasGroup.alpha = targetAlpha;
    }

    private void SetCanvasGroupVisible(bool visible)
    {
        if (canvasGroup == null)
            return;

        canvasGroup.alpha = visible ? 1f : 0f;
        canvasGroup.interactable = visible;
        canvasGroup.blocksRaycasts = visible;
    }

    private static long GetEliminationCount(EnemyDescription enemyDescription)
    {
        // Returns 0 for a null enemy or when the GameManager or its progress data is missing.
        if (enemyDescription == null || GameManager.Instance == null || GameManager.Instance.enemyProgress == null)
            return 0L;

        return GameManager.Instance.enemyProgress.GetEliminations(enemyDescription.enemyId);
    }

    /// <summary>
    /// The description key is derived from the name entry, as the name's key plus ".description" in
    /// the same table; key "x" looks up "x.description". Returns empty when the name reference is
    /// empty or either entry is missing.
    /// </summary>
    private static string GetLocalizedDescription(EnemyDescription enemyDescription)
    {
        if (enemyDescription?.localizedName == null || enemyDescription.localizedName.IsEmpty)
            return string.Empty;

        var nameEntry = LocalizationSettings.StringDatabase.GetTableEntry(
            enemyDescription.localizedName.TableReference,
            enemyDescription.localizedName.TableEntryReference);
        if (nameEntry.Entry == null)
            return string.Empty;

        var descriptionEntry = LocalizationSettings.StringDatabase.GetTableEntry(
            enemyDescription.localizedName.TableReference,
            nameEntry.Entry.Key + ".description");
        if (descriptionEntry.Entry == null)
            return string.Empty;

        return descriptionEntry.Entry.GetLocalizedString();
    }
}
