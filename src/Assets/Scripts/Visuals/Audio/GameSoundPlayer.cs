/*
 * Plays a sound once on Start through the audio manager. When stopSoundOnDisable is set, it keeps
 * the returned source so OnDisable can stop it, and it stops and destroys that source's object
 * itself if the manager is gone.
 */
using TMPro;
using UnityEngine;

public class GameSoundPlayer : MonoBehaviour {
    public UnityEngine.Audio.AudioResource soundClip;
    public bool stopSoundOnDisable;
    AudioSource soundSource;

    private void Start() {
        if(AudioManager.Instance != null) {
            if(stopSoundOnDisable) {
                soundSource = AudioManager.Instance.PlayGameSoundImmediate(soundClip);
            } else {
                AudioManager.Instance.PlayGameSound(soundClip, false);
            }
        }
    }

    void OnDisable() {
        if(!stopSoundOnDisable || soundSource == null) return;

        if(AudioManager.Instance != null) {
            AudioManager.Instance.StopSound(soundSource);
        } else {
            soundSource.Stop();
            Destroy(soundSource.gameObject);
        }
        soundSource = null;
    }
}
