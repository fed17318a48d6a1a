using UnityEngine;
using UnityEngine.Audio;

public class AmbiencePlayer : MonoBehaviour
{
    public AudioResource ambienceClip;
    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        // Runs once per instance, on the first frame this component is enabled.
        AudioManager.Instance.PlayAmbienceSound(ambienceClip);
    }
}
