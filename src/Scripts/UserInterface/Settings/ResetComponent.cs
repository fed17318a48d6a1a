/*
 * Checks each frame for Ctrl+R through InputManager. When pressed, it resets settings to defaults
 * through AllSettingsManager and then loads the configured scene, skipping the load when sceneName
 * is blank. Nothing happens while InputManager is absent.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class ResetComponent : MonoBehaviour
{
    public string sceneName = "MenuScene";

    private void Update()
    {
        if (InputManager.Instance == null)
        {
            return;
        }

        if ((InputManager.Instance.IsKeyPressed(KeyCode.LeftControl) ||
            InputManager.Instance.IsKeyPressed(KeyCode.RightControl))
            && InputManager.Instance.WasKeyPressedThisFrame(KeyCode.R))
        {
            ResetSettingsAndLoadScene();
        }
    }

    private void ResetSettingsAndLoadScene()
    {
        AllSettingsManager.Instance.ResetToDefaults();

        // Don't try to load an empty scene name
        if (!string.IsNullOrWhiteSpace(sceneName))
        {
            SceneManager.LoadScene(sceneName);
        }
    }
}
