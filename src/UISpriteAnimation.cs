/*
 * Plays a list of sprites on a UI Image at a fixed frame duration in unscaled time, either looping
 * or stopping on the last frame. Audio cues tied to a frame play as that frame is entered.
 * Playback starts on enable when playOnEnable is set, or through Restart. A non-looping run raises
 * Completed once it ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UISpriteAnimation : MonoBehaviour
{
    [Serializable]
    private sealed class FrameAudioCue
    {
        [Tooltip("Zero-based frame index. Frame 0 is the first frame.")]
        [Min(0)]
        public int frame;
        public UnityEngine.Audio.AudioResource audioResource;
    }

    [SerializeField]
    private Image targetImage;
    [SerializeField]
    private List<Sprite> frames = new List<Sprite>();
    [SerializeField]
    [Min(1)]
    private int millisecondsPerFrame = 100;
    [SerializeField]
    private bool looping = true;
    [SerializeField]
    private List<FrameAudioCue> frameAudioCues = new List<FrameAudioCue>();
    [SerializeField]
    private bool playOnEnable = true;

    private int currentFrameIndex;
    private float elapsedMilliseconds;
    private bool isPlaying;

    public bool Looping => looping;
    public event Action Completed;

    private void Awake()
    {
        if (targetImage == null)
        {
            targetImage = GetComponent<Image>();
        }
    }

    private void OnEnable()
    {
        if (playOnEnable)
        {
            RestartPlayback();
        }
    }

    private void Update()
    {
        if (!isPlaying || targetImage == null || frames == null || frames.Count == 0)
        {
            return;
        }

        // With 100 ms frames and a 250 ms hitch, the loop advances two frames and carries 50 ms
        // over. Cues play for every frame passed, even frames that are never drawn.
        elapsedMilliseconds += Time.unscaledDeltaTime * 1000f;
        int frameDurationMilliseconds = Mathf.Max(1, millisecondsPerFrame);
        while (elapsedMilliseconds >= frameDurationMilliseconds)
        {
            elapsedMilliseconds -= frameDurationMilliseconds;

            if (currentFrameIndex < frames.Count - 1)
            {
                currentFrameIndex++;
                PlayFrameAudioCues();
                continue;
            }

            if (looping)
            {
                currentFrameIndex = 0;
                PlayFrameAudioCues();
                continue;
            }

            // A non-looping animation stops after its last frame has shown for one full duration.
            // That frame stays on the image, and Completed fires once.
            isPlaying = false;
            Completed?.Invoke();
            return;
        }

        ApplyCurrentFrame();
    }

    public void Restart()
    {
        // When playOnEnable is set, enabling the component lets OnEnable do the restart. Returning
        // here avoids restarting twice and playing frame 0's cues twice.
        if (!enabled)
        {
            enabled = true;
            if (playOnEnable)
            {
                return;
            }
        }

        RestartPlayback();
    }

    private void RestartPlayback()
    {
        currentFrameIndex = 0;
        elapsedMilliseconds = 0f;
        isPlaying = true;
        ApplyCurrentFrame();
        PlayFrameAudioCues();
    }

    private void ApplyCurrentFrame()
    {
        if (targetImage == null || frames == null || frames.Count == 0)
        {
            return;
        }

        // Clamping keeps the index inside the current list.
        currentFrameIndex = Mathf.Clamp(currentFrameIndex, 0, frames.Count - 1);
        targetImage.sprite = frames[currentFrameIndex];
    }

    private void PlayFrameAudioCues()
    {
        if (frameAudioCues == null || AudioManager.Instance == null)
        {
            return;
        }

        for (int i = 0; i < frameAudioCues.Count; i++)
        {
            FrameAudioCue audioCue = frameAudioCues[i];
            // Every cue for the current frame plays, so several cues can share a frame. Cues for
            // frames past the end never play.
            if (audioCue == null || audioCue.frame != currentFrameIndex || audioCue.audioResource == null)
            {
                continue;
            }

            AudioManager.Instance.PlayUISound(audioCue.audioResource, false);
        }
    }

    private void OnValidate()
    {
        // Keeps the frame duration at least 1 ms when values are edited.
        millisecondsPerFrame = Mathf.Max(1, millisecondsPerFrame);

        if (targetImage == null)
        {
            targetImage = GetComponent<Image>();
        }
    }
}
