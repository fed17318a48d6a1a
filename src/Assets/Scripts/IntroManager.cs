using UnityEngine;

/// <summary>
/// Plays the first-run instructions one dialog after another, then ends the intro so the
/// game lets troops and enemies spawn.
/// </summary>
public class IntroManager : MonoBehaviour
{
    [SerializeField] private DialogCharacter character = DialogCharacter.Queen;
    [SerializeField]
    private string[] instructionKeys =
    {
        LocalizationHelper.InstructionSpawn,
        LocalizationHelper.InstructionGold,
        LocalizationHelper.InstructionCursor,
        LocalizationHelper.InstructionSurvive
    };

    private void Start()
    {
        ShowInstruction(0);
    }

    // Each line is queued when the previous one finishes, so the last one can end the intro.
    private void ShowInstruction(int index)
    {
        if (index >= instructionKeys.Length || DialogManager.Instance == null)
        {
            EndIntro();
            return;
        }

        DialogManager.Instance.QueueDialog(
            LocalizationHelper.GetLocalizedString(instructionKeys[index]),
            character,
            onDialogFinished: () => ShowInstruction(index + 1));
    }

    private void EndIntro()
    {
        GameManager.Instance.instructionsShown = false;
        GameManager.Instance.IntroEnded();
        gameObject.SetActive(false);
    }
}
