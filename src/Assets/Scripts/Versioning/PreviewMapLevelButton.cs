/*
 * Gates a map level button on the build version. When the application version ends with the
 * cursed-king suffix, selecting the level queues a locked-path dialog instead. It also opens a
 * short window in which pressing F2 and F8 together selects the level anyway. Update polls for
 * that chord each frame while the window is open. In every other build, each call falls through to
 * the base behaviour.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Preview-build variant of MapLevelButton.
/// In the cursed-king build, selecting the level shows a locked-path dialog and
/// opens a three-second window in which a debug key chord selects the level anyway.
/// </summary>
public sealed class PreviewMapLevelButton : MapLevelButton
{
    private const string CursedKingBuildSuffix = "_cc";
    private const float DebugSelectionWindowSeconds = 3f;
    private const string CursedKingUnavailableDialog = 
        "This path is locked until the 18th of September. The Cursed King will be waiting for you.";

    [SerializeField] private Image previewImage;

    /// <summary>
    /// Negative infinity means no window is open: unscaled time is always greater, so Update
    /// returns at once.
    /// </summary>
    private float debugSelectionExpiresAt = float.NegativeInfinity;

    private static bool IsCursedKingBuild => Application.version.EndsWith(CursedKingBuildSuffix);

    /// <summary>
    /// Either key may be held first; the chord fires on the frame the second key goes down.
    /// </summary>
    private static bool DebugSelectionChordPressed =>
        (Input.GetKeyDown(KeyCode.F2) && Input.GetKey(KeyCode.F8)) ||
        (Input.GetKeyDown(KeyCode.F8) && Input.GetKey(KeyCode.F2));

    protected override void OnEnable()
    {
        base.OnEnable();
        if (previewImage != null)
        {
            previewImage.enabled = IsCursedKingBuild;
        }
    }

    private void Update()
    {
        if (!IsCursedKingBuild || Time.unscaledTime > debugSelectionExpiresAt)
        {
            return;
        }

        if (!DebugSelectionChordPressed)
        {
            return;
        }

        debugSelectionExpiresAt = float.NegativeInfinity;
        base.SelectAssignedLevel();
    }

    protected override void SelectAssignedLevel()
    {
        if (!IsCursedKingBuild)
        {
            base.SelectAssignedLevel();
            return;
        }

        // Unscaled time keeps the window running while paused; e.g. at 10 s the chord works until
        // 13 s, and one press closes it again.
        debugSelectionExpiresAt = Time.unscaledTime + DebugSelectionWindowSeconds;
        DialogManager.Instance?.QueueDialog(
            CursedKingUnavailableDialog,
            DialogCharacter.Queen);
    }
}
