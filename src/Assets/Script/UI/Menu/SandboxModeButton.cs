/*
 * Starts sandbox mode from a button. It switches the save system to the fixed sandbox profile,
 * flags the request on SandboxModeManager, then loads the game scene. If the profile switch fails,
 * it logs the error and does not load the scene. The click listener exists only while the
 * component is enabled.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public sealed class SandboxModeButton : MonoBehaviour
{
    [SerializeField] private string gameSceneName = "Game";
    [SerializeField] private Button button;

    private const string SandboxSaveId = "profileSandbox";

    private void Awake()
    {
        if (button == null)
        {
            button = GetComponent<Button>();
        }
    }

    private void OnEnable()
    {
        button.onClick.AddListener(StartSandboxMode);
    }

    private void OnDisable()
    {
        button.onClick.RemoveListener(StartSandboxMode);
    }

    public void StartSandboxMode()
    {
        if (!SaveSystem.TrySetActiveProfile(SandboxSaveId, out string error))
        {
            Debug.LogError(error, this);
            return;
        }

        SandboxModeManager.RequestSandboxMode();
        SceneManager.LoadScene(gameSceneName);
    }
}
