/*
 * Writes "v" plus the application version into the sibling TMP_Text on Awake.
 */
using UnityEngine;
using TMPro;

public class VersionText : MonoBehaviour
{
    void Awake()
    {
        GetComponent<TMP_Text>().text = "v" + Application.version;
    }
}
