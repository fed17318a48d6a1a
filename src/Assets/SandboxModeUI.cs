/*
 * Runs the sandbox control panel. When the SandboxModeManager reports that the sandbox has
 * started, either through its event or because it had already started when this component was
 * enabled, the panel builds spawn buttons for the manager's enemies and defenders, sends the
 * current slider values to the manager, and fades in. After that, F8 toggles the panel, with the
 * fade run by a coroutine on unscaled time. Slider listeners pass game speed and difficulty to the
 * manager and store clamped spawn counts, which the button click closures read at click time.
 * Every frame it also refreshes the live enemy and defender totals, rewriting the text only when a
 * count changes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public sealed class SandboxModeUI : MonoBehaviour
{
    /// <summary>
    /// The difficulty slider is normalised to 0..1, and SetDifficulty maps it linearly onto this
    /// range.
    /// </summary>
    private const float MinimumDifficulty = 100f;
    private const float MaximumDifficulty = 10000f;
    
    [Header("References")]
    [SerializeField] private SandboxModeManager sandboxManager;
    [SerializeField] private GameObject canvasObject;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private RectTransform enemyButtonParent;
    [SerializeField] private RectTransform defenderButtonParent;
    [SerializeField] private Button buttonPrefab;
    [SerializeField] private Button clearAllButton;
    [SerializeField] private Button toggleGameObjectButton;
    [SerializeField] private GameObject gameObjectToToggle;
    
    [Header("Sliders")]
    [SerializeField] private Slider gameSpeedSlider;
    [SerializeField] private Slider difficultySlider;
    [SerializeField] private Slider enemyAmountSlider;
    [SerializeField] private TMP_Text enemyAmountText;
    [SerializeField] private Slider defenderAmountSlider;
    [SerializeField] private TMP_Text defenderAmountText;

    [Header("Totals")]
    [SerializeField] private TMP_Text totalEnemyAmount;
    [SerializeField] private TMP_Text totalDefenderAmount;

    [Header("Animation")]
    [SerializeField, Min(0f)] private float fadeDuration = 0.2f;

    /// <summary>
    /// Buttons made by CreateButton are tracked here so BuildButtons can destroy the previous set
    /// before it builds a new one.
    /// </summary>
    private readonly List<Button> spawnedButtons = new List<Button>();
    /// <summary>
    /// Holds the running fade so SetVisible can stop it first, which keeps two fades from fighting
    /// over the alpha.
    /// </summary>
    private Coroutine fadeCoroutine;
    /// <summary>
    /// The visibility requested most recently. FadeCanvas reads it when it finishes to decide
    /// whether to deactivate the canvas object.
    /// </summary>
    private bool isVisible;
    /// <summary>
    /// A starting value of -1 can never equal a list count, so the first UpdateTotalAmounts call
    /// always writes the text.
    /// </summary>
    private int displayedEnemyAmount = -1;
    private int displayedDefenderAmount = -1;

    /// <summary>
    /// These spawn counts are read by the button lambdas when a button is clicked. SetEnemyAmount
    /// and SetDefenderAmount keep them within 1..100.
    /// </summary>
    private int enemyAmount = 1;
    private int defenderAmount = 1;

    private void Awake()
    {
        ResolveReferences();
        ConfigureSliders();
        // Starts hidden, at alpha 0 and inactive, with no fade.
        SetCanvasState(false, true);
    }

    private void OnEnable()
    {
        // Finds the manager if it is still unassigned, before the code below subscribes to it.
        ResolveReferences();

        if (sandboxManager != null)
        {
            sandboxManager.SandboxStarted += HandleSandboxStarted;

            // The SandboxStarted event may have fired before this component was enabled, so an
            // already running sandbox is handled here directly.
            if (sandboxManager.IsSandboxStarted)
            {
                HandleSandboxStarted();
            }
        }

        clearAllButton?.onClick.AddListener(ClearAll);
        toggleGameObjectButton?.onClick.AddListener(ToggleGameObject);
        gameSpeedSlider?.onValueChanged.AddListener(SetGameSpeed);
        difficultySlider?.onValueChanged.AddListener(SetDifficulty);
        enemyAmountSlider?.onValueChanged.AddListener(SetEnemyAmount);
        defenderAmountSlider?.onValueChanged.AddListener(SetDefenderAmount);
    }

    private void OnDisable()
    {
        if (sandboxManager != null)
        {
            // Mirrors the subscription in OnEnable, so each enable/disable cycle leaves exactly
            // one handler attached.
            sandboxManager.SandboxStarted -= HandleSandboxStarted;
        }

        clearAllButton?.onClick.RemoveListener(ClearAll);
        toggleGameObjectButton?.onClick.RemoveListener(ToggleGameObject);
        gameSpeedSlider?.onValueChanged.RemoveListener(SetGameSpeed);
        difficultySlider?.onValueChanged.RemoveListener(SetDifficulty);
        enemyAmountSlider?.onValueChanged.RemoveListener(SetEnemyAmount);
        defenderAmountSlider?.onValueChanged.RemoveListener(SetDefenderAmount);
    }

    private void Update()
    {
        UpdateTotalAmounts();

        // F8 only toggles the panel once the sandbox has started.
        if (sandboxManager != null &&
            sandboxManager.IsSandboxStarted &&
            Input.GetKeyDown(KeyCode.F8))
        {
            SetVisible(!isVisible);
        }
    }

    public void SetVisible(bool visible)
    {
        // Without both the canvas object and its CanvasGroup there is nothing to fade, so
        // isVisible is left unchanged.
        if (canvasObject == null || canvasGroup == null)
        {
            return;
        }

        isVisible = visible;

        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
        }

        // The object is activated even when hiding so the fade-out can be seen; FadeCanvas
        // deactivates it at the end. Input is switched on or off at once, so a panel that is
        // fading out no longer takes clicks.
        canvasObject.SetActive(true);
        canvasGroup.interactable = visible;
        canvasGroup.blocksRaycasts = visible;
        fadeCoroutine = StartCoroutine(FadeCanvas(visible ? 1f : 0f));
    }

    private void HandleSandboxStarted()
    {
        // Buttons are built first. ApplyControlValues then sends the current slider values, so the
        // sandbox starts with the panel's settings even if no slider has been moved.
        BuildButtons();
        ApplyControlValues();
        SetVisible(true);
    }

    private void ConfigureSliders()
    {
        if (difficultySlider != null)
        {
            difficultySlider.minValue = 0f;
            difficultySlider.maxValue = 1f;
            // A default of 0.1 maps through SetDifficulty to 100 + 0.1 × 9900 = 1090.
            difficultySlider.SetValueWithoutNotify(0.1f);
        }

        if (enemyAmountSlider != null)
        {
            enemyAmountSlider.minValue = 1f;
            enemyAmountSlider.maxValue = 100f;
            enemyAmountSlider.wholeNumbers = true;
            enemyAmountSlider.SetValueWithoutNotify(1f);
        }

        if (defenderAmountSlider != null)
        {
            defenderAmountSlider.minValue = 1f;
            defenderAmountSlider.maxValue = 100f;
            defenderAmountSlider.wholeNumbers = true;
            defenderAmountSlider.SetValueWithoutNotify(1f);
        }
        
        if (gameSpeedSlider != null)
        {
            gameSpeedSlider.SetValueWithoutNotify(1f);
        }

        // SetValueWithoutNotify fires no listeners, so the stored amounts and their labels are
        // synced to the slider defaults by calling the setters directly.
        SetEnemyAmount(1f);
        SetDefenderAmount(1f);
    }

    private void ApplyControlValues()
    {
        if (gameSpeedSlider != null)
        {
            SetGameSpeed(gameSpeedSlider.value);
        }

        if (difficultySlider != null)
        {
            SetDifficulty(difficultySlider.value);
        }

        if (enemyAmountSlider != null)
        {
            SetEnemyAmount(enemyAmountSlider.value);
        }

        if (defenderAmountSlider != null)
        {
            SetDefenderAmount(defenderAmountSlider.value);
        }
    }

    private void BuildButtons()
    {
        ClearSpawnedButtons();

        if (sandboxManager == null || buttonPrefab == null)
        {
            return;
        }

        // The loaded save decides which entries are unlocked. The availability checks treat a null
        // save as nothing unlocked beyond the fixed defaults.
        PlayerData playerData = PlayerSaveSystem.Load();

        int enemyButtonCount = 0;
        // Ordering by a bool in descending order puts available entries (true) ahead of locked
        // ones. LINQ ordering is stable, so each group keeps the manager's order.
        foreach (EnemyType enemyType in sandboxManager.Enemies
            .OrderByDescending(enemyType => IsEnemyAvailable(enemyType, playerData)))
        {
            EnemyType capturedEnemy = enemyType;
            bool available = IsEnemyAvailable(capturedEnemy, playerData);
            // Locked entries show "???" and are not interactable. The lambda reads enemyAmount
            // when the button is clicked, so slider changes made after the build still take
            // effect.
            CreateButton(
                enemyButtonParent,
                available ? capturedEnemy.GetLocalizedName() : "???",
                () => sandboxManager.SpawnEnemy(capturedEnemy, enemyAmount),
                available);
            enemyButtonCount++;
        }

        int defenderButtonCount = 0;
        foreach (SandboxModeManager.DefenderEntry defender in sandboxManager.Defenders
            .OrderByDescending(defender => IsDefenderAvailable(defender.type, playerData)))
        {
            SandboxModeManager.DefenderEntry capturedDefender = defender;
            bool available = IsDefenderAvailable(capturedDefender.type, playerData);
            // Works like the enemy buttons, but the label comes from the localised unit name and
            // the spawn uses defenderAmount.
            CreateButton(
                defenderButtonParent,
                available ? LocalizationHelper.GetLocalizedUnitName(capturedDefender.type) : "???",
                () => sandboxManager.SpawnDefender(capturedDefender, defenderAmount),
                available);
            defenderButtonCount++;
        }

        // Sizes each container to fit its buttons, so the content height follows the number of
        // entries.
        SetButtonParentHeight(enemyButtonParent, enemyButtonCount);
        SetButtonParentHeight(defenderButtonParent, defenderButtonCount);
    }

    private void SetButtonParentHeight(RectTransform parent, int buttonCount)
    {
        if (parent == null)
        {
            return;
        }

        RectTransform prefabTransform = buttonPrefab.transform as RectTransform;
        if (prefabTransform == null)
        {
            return;
        }

        // Height is the prefab height times the count; for example, a 40-unit prefab with 6
        // buttons gives 240.
        parent.SetSizeWithCurrentAnchors(
            RectTransform.Axis.Vertical,
            prefabTransform.rect.height * buttonCount);
    }

    private static bool IsEnemyAvailable(EnemyType enemyType, PlayerData playerData)
    {
        if (enemyType == null)
        {
            return false;
        }

        // Normal and archer goblins are always available. Every other enemy needs an encounter
        // recorded in the save.
        return enemyType.Id == EnemyId.NormalGoblin
            || enemyType.Id == EnemyId.ArcherGoblin
            || (playerData != null && playerData.HasEncounteredEnemy(enemyType.Id));
    }

    private static bool IsDefenderAvailable(DefenderType defenderType, PlayerData playerData)
    {
        // These four defenders are available whatever the save data holds.
        if (defenderType == DefenderType.Scout
            || defenderType == DefenderType.Swordsman
            || defenderType == DefenderType.GoldenKnight
            || defenderType == DefenderType.Archer)
        {
            return true;
        }

        if (playerData == null)
        {
            return false;
        }

        // Necrospawn is gated by the Necromancer unlock rather than by its own entry.
        DefenderType unlockType = defenderType == DefenderType.Necrospawn
            ? DefenderType.Necromancer
            : defenderType;

        return playerData.IsUnitUnlocked(unlockType);
    }

    private void CreateButton(
        RectTransform parent,
        string label,
        UnityAction action,
        bool interactable)
    {
        // With no parent, no button is created or tracked.
        if (parent == null)
        {
            return;
        }

        Button instance = Instantiate(buttonPrefab, parent);
        // Activates the instance explicitly, so the buttons are visible even if the prefab
        // template is kept inactive.
        instance.gameObject.SetActive(true);

        TMP_Text text = instance.GetComponentInChildren<TMP_Text>(true);
        if (text != null)
        {
            text.text = label;
        }

        instance.onClick.RemoveAllListeners();
        instance.onClick.AddListener(action);
        instance.interactable = interactable;

        spawnedButtons.Add(instance);
    }

    private void ClearSpawnedButtons()
    {
        // Buttons already destroyed elsewhere compare equal to null under Unity's object
        // comparison, so they are skipped here.
        foreach (Button button in spawnedButtons)
        {
            if (button != null)
            {
                Destroy(button.gameObject);
            }
        }

        spawnedButtons.Clear();
    }

    private void ClearAll()
    {
        sandboxManager?.ClearAll();
    }


    private void ToggleGameObject()
    {
        if (gameObjectToToggle != null)
        {
            gameObjectToToggle.SetActive(!gameObjectToToggle.activeSelf);
        }
    }

    private void SetGameSpeed(float value)
    {
        sandboxManager?.SetGameSpeed(value);
    }

    private void SetDifficulty(float normalizedValue)
    {
        // Clamps first, then interpolates. For example, 0.5 gives 100 + 0.5 × 9900 = 5050, and
        // values below 0 give 100.
        float difficulty = Mathf.Lerp(
            MinimumDifficulty,
            MaximumDifficulty,
            Mathf.Clamp01(normalizedValue));
        sandboxManager?.SetDifficulty(difficulty);
    }

    private void SetEnemyAmount(float value)
    {
        // Clamping keeps the count within the slider's 1..100 range even when the method is called
        // with other values.
        enemyAmount = Mathf.Clamp(Mathf.RoundToInt(value), 1, 100);

        if (enemyAmountText != null)
        {
            enemyAmountText.text = enemyAmount.ToString();
        }
    }

    private void SetDefenderAmount(float value)
    {
        defenderAmount = Mathf.Clamp(Mathf.RoundToInt(value), 1, 100);

        if (defenderAmountText != null)
        {
            defenderAmountText.text = defenderAmount.ToString();
        }
    }

    /// <summary>
    /// Runs every frame. SetText is skipped while a count is unchanged, so the text is not rebuilt
    /// each frame.
    /// </summary>
    private void UpdateTotalAmounts()
    {
        if (totalEnemyAmount != null)
        {
            int currentEnemyAmount = EnemyManager.Instance != null
                ? EnemyManager.Instance.allEnemies.Count
                : 0;

            if (currentEnemyAmount != displayedEnemyAmount)
            {
                displayedEnemyAmount = currentEnemyAmount;
                totalEnemyAmount.SetText("{0}", currentEnemyAmount);
            }
        }

        if (totalDefenderAmount != null)
        {
            int currentDefenderAmount = DefenderManager.Instance != null
                ? DefenderManager.Instance.allDefenders.Count
                : 0;

            if (currentDefenderAmount != displayedDefenderAmount)
            {
                displayedDefenderAmount = currentDefenderAmount;
                totalDefenderAmount.SetText("{0}", currentDefenderAmount);
            }
        }
    }

    /// <summary>
    /// Lerps from the current alpha, so an interrupted fade carries on from where it stopped, but
    /// over the full fadeDuration again. Unscaled time keeps the fade length independent of
    /// Time.timeScale.
    /// </summary>
    private IEnumerator FadeCanvas(float targetAlpha)
    {
        float startingAlpha = canvasGroup.alpha;

        // A zero duration skips the loop and snaps straight to the target alpha.
        if (fadeDuration > 0f)
        {
            float elapsed = 0f;

            while (elapsed < fadeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                canvasGroup.alpha = Mathf.Lerp(
                    startingAlpha,
                    targetAlpha,
                    Mathf.Clamp01(elapsed / fadeDuration));
                yield return null;
            }
        }

        canvasGroup.alpha = targetAlpha;

        // isVisible is checked at the end so the object is only deactivated if the panel is still
        // meant to be hidden.
        if (!isVisible)
        {
            canvasObject.SetActive(false);
        }

        // Cleared so SetVisible does not try to stop a coroutine that has already finished.
        fadeCoroutine = null;
    }

    /// <summary>
    /// Sets the state at once, with no animation. When setActive is false, the object's active
    /// state is left as it is.
    /// </summary>
    private void SetCanvasState(bool visible, bool setActive)
    {
        isVisible = visible;

        if (canvasGroup != null)
        {
            canvasGroup.alpha = visible ? 1f : 0f;
            canvasGroup.interactable = visible;
            canvasGroup.blocksRaycasts = visible;
        }

        if (setActive && canvasObject != null)
        {
            canvasObject.SetActive(visible);
        }
    }

    private void ResolveReferences()
    {
        if (sandboxManager == null)
        {
            // The search includes inactive objects, so a manager that is not yet active can still
            // be found.
            sandboxManager = FindAnyObjectByType<SandboxModeManager>(FindObjectsInactive.Include);
        }

        if (canvasGroup == null && canvasObject != null)
        {
            // Falls back to the CanvasGroup on the canvas object when none is assigned.
            canvasGroup = canvasObject.GetComponent<CanvasGroup>();
        }
    }
}
