/*
 * Applies the stored post-processing, shadow and blood settings to a URP camera. It does this once
 * when enabled and again on every AllSettingsManager.OnSettingsChanged event until disabled. Blood
 * is shown or hidden by switching one layer's bit in the culling mask captured in Awake.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.Rendering.Universal;
[DisallowMultipleComponent]
public class SettingCamera : MonoBehaviour
{
    [SerializeField]
    private string bloodLayerName = "Blood";
    [SerializeField]
    private Camera targetCamera;

    public bool changePostProcessing = true;
    public bool changeShadows = true;

    private int bloodLayer;
    private int bloodMaskBit;
    private int baseCullingMask;

    private void Awake()
    {
        if (targetCamera == null)
        {
            targetCamera = GetComponent<Camera>();
        }

        bloodLayer = LayerMask.NameToLayer(bloodLayerName);
        // NameToLayer returns -1 for an unknown name, which leaves the bit at 0 and skips blood
        // masking; layer 9 would give bit 512.
        bloodMaskBit = bloodLayer >= 0 ? 1 << bloodLayer : 0;

        if (targetCamera != null)
        {
            // Every later apply starts from this mask, so only the blood bit differs from the
            // camera's mask at Awake.
            baseCullingMask = targetCamera.cullingMask;
        }
    }

    private void OnEnable()
    {
        AllSettingsManager.OnSettingsChanged += ApplyFromSettings;
        ApplyFromSettings();
    }

    private void OnDisable()
    {
        AllSettingsManager.OnSettingsChanged -= ApplyFromSettings;
    }

    private void ApplyFromSettings()
    {
        AllSettingsManager settings = AllSettingsManager.Instance;

        if (targetCamera != null)
        {
            UniversalAdditionalCameraData cameraData = targetCamera.GetUniversalAdditionalCameraData();

            if (changePostProcessing)
            {
                cameraData.renderPostProcessing = settings.Get<bool>(SettingType.PostProcessing);
            }

            if (changeShadows)
            {
                cameraData.renderShadows = settings.Get<bool>(SettingType.Shadows);
            }
        }

        if (targetCamera != null && bloodLayer >= 0)
        {
            bool showBlood = settings.Get<bool>(SettingType.Blood);
            targetCamera.cullingMask = showBlood ? baseCullingMask | bloodMaskBit : baseCullingMask & ~bloodMaskBit;
        }
    }
}
