using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Toggle UI component that switches between automatic and manual knight logic.
/// Automatically syncs with UnitLogicManager.
/// </summary>
[RequireComponent(typeof(Toggle))]
public class KnightLogicToggle : MonoBehaviour
{
    private Toggle toggle;
    private UnitLogicManager subscribedManager;
    
    void Awake()
    {
        toggle = GetComponent<Toggle>();
    }
    
    void OnEnable()
    {
        // Add listener on enable (after Awake has run)
        toggle.onValueChanged.AddListener(OnToggleValueChanged);
        
        SubscribeToManager();
        RefreshToggle();
    }

    void Start()
    {
        // Subscribe to manager if not already done (handles timing issues)
        SubscribeToManager();
        RefreshToggle();
    }
    
    /// <summary>
    /// Call this to load the knight logic state from saved ArmyData.
    /// </summary>
    public void LoadFromArmyData(ArmyData armyData)
    {
        if (armyData == null) return;
        
        // Ensure toggle is initialized
        if (toggle is null)
        {
            // This may be called before Awake has cached the Toggle.
            toggle = GetComponent<Toggle>();
        }
        
        OnKnightLogicUpdated(armyData.knightLogic);
    }
    
    void OnDisable()
    {
        if (toggle != null)
        {
            toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
        }
        if (subscribedManager != null)
        {
            subscribedManager.KnightLogicUpdated -= OnKnightLogicUpdated;
            // Cleared so the next OnEnable subscribes again instead of returning early.
            subscribedManager = null;
        }
    }
    
    void SubscribeToManager()
    {
        // Returns early when already subscribed to the current instance or when none exists.
        // OnEnable and Start both call this, so without the check the handler would be added
        // twice.
        if (subscribedManager == UnitLogicManager.Instance || UnitLogicManager.Instance == null) return;

        if (subscribedManager != null)
        {
            // The singleton instance was replaced, so detach from the old one before attaching to
            // the new one.
            subscribedManager.KnightLogicUpdated -= OnKnightLogicUpdated;
        }

        subscribedManager = UnitLogicManager.Instance;
        subscribedManager.KnightLogicUpdated += OnKnightLogicUpdated;
    }
    
    void RefreshToggle()
    {
        if (toggle == null || UnitLogicManager.Instance == null) return;
        
        OnKnightLogicUpdated(UnitLogicManager.Instance.GetCurrentKnightLogic());
    }
    
    void OnKnightLogicUpdated(KnightLogic logic)
    {
        bool isAutomatic = logic == KnightLogic.Automatic;
        // Sets the value without notifying, so syncing from the manager does not call
        // SetKnightLogic back.
        toggle.SetIsOnWithoutNotify(isAutomatic);
    }
    
    void OnToggleValueChanged(bool isOn)
    {
        if (UnitLogicManager.Instance == null) return;
        
        KnightLogic newLogic = isOn ? KnightLogic.Automatic : KnightLogic.Manual;
        UnitLogicManager.Instance.SetKnightLogic(newLogic);
    }
}
