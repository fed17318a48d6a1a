/*
 * Plays all game audio as a persistent singleton, routing each category through its own mixer
 * group. UI and dialog sounds play at once, gameplay sounds pass through a per-resource FIFO queue
 * paced by a minimum interval, and ambience loops until stopped. Each non-looping sound gets a
 * child GameObject and AudioSource that a coroutine destroys when playback ends. Music sources are
 * cached per resource and listed as active; crossfades pause the tracks they fade out so those
 * tracks can resume later. Random containers set to infinite shuffle are read through reflection
 * and played clip by clip, with a shuffle bag, an optional second playlist and fades at each
 * track's start and end. Update watches the game manager's active-run flag and fades the mixer's
 * "Gameplay" parameter in or out when the flag changes.
 */
using UnityEngine;
using UnityEngine.Audio;
using System.Collections;
using System.Collections.Generic;

public class AudioManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; any later copy destroys its own GameObject in Awake.
    /// </summary>
    public static AudioManager Instance;

    [Header("Mixer")]
    public AudioMixerGroup gameplayMixerGroup;
    public AudioMixerGroup uiMixerGroup;
    public AudioMixerGroup dialogMixerGroup;
    public AudioMixerGroup ambienceMixerGroup;
    public AudioMixerGroup musicMixerGroup;

    [Header("UI Pitch Up Settings")]
    public float uiPitchUpCooldown = 0.15f;
    /// <summary>
    /// Pitch added per consecutive rapid play, capped at uiMaxPitch.
    /// </summary>
    public float uiPitchUpStep = 0.03f;
    public float uiMaxPitch = 1.2f;

    [Header("Game Pitch Up Settings")]
    public float gamePitchUpCooldown = 0.15f;
    public float gamePitchUpStep = 0.03f;
    public float gameMaxPitch = 1.2f;

    [Header("Sound Queue Settings")]
    public int maxQueueSize = 10;
    /// <summary>
    /// Used with WaitForSeconds, which runs on scaled time, so the queue slows or stalls while
    /// Time.timeScale is reduced or zero.
    /// </summary>
    public float minTimeBetweenSounds = 0.0001f;
    /// <summary>
    /// One FIFO per resource, so different sounds never wait behind each other.
    /// </summary>
    private Dictionary<AudioResource, Queue<QueuedSoundRequest>> soundQueues = new Dictionary<AudioResource, Queue<QueuedSoundRequest>>();
    /// <summary>
    /// Resources whose ProcessSoundQueue coroutine is running; at most one coroutine drains each
    /// queue.
    /// </summary>
    private HashSet<AudioResource> processingQueues = new HashSet<AudioResource>();

    /// <summary>
    /// UI and gameplay keep separate rapid-play counters, so the same resource used in both places
    /// escalates independently.
    /// </summary>
    private Dictionary<AudioResource, SoundPitchState> uiSoundPitchStates = new Dictionary<AudioResource, SoundPitchState>();
    private Dictionary<AudioResource, SoundPitchState> gameSoundPitchStates = new Dictionary<AudioResource, SoundPitchState>();
    /// <summary>
    /// Every registered music source, including paused ones, pruned of destroyed entries by
    /// CleanupMusicSources.
    /// </summary>
    private readonly List<AudioSource> activeMusicSources = new List<AudioSource>();
    /// <summary>
    /// Resource-to-source cache that PlayMusicSound and crossfades reuse instead of creating a
    /// second source.
    /// </summary>
    private readonly Dictionary<AudioResource, AudioSource> musicSources = new Dictionary<AudioResource, AudioSource>();
    /// <summary>
    /// Sources a crossfade paused; DestroyWhenFinished keeps these alive, and PlayMusicSound or a
    /// crossfade unpauses them.
    /// </summary>
    private readonly HashSet<AudioSource> pausedMusicSources = new HashSet<AudioSource>();
    private readonly Dictionary<AudioSource, ShuffledMusicState> shuffledMusicStates = new Dictionary<AudioSource, ShuffledMusicState>();
    /// <summary>
    /// Sources whose volume a fade coroutine controls; the shuffle routine leaves their volume
    /// alone while they are listed.
    /// </summary>
    private readonly HashSet<AudioSource> musicTransitionSources = new HashSet<AudioSource>();
    /// <summary>
    /// One shared source for dialog; PlayOneShot lets clips on it overlap.
    /// </summary>
    private AudioSource dialogSource;
    private Coroutine musicCrossfadeCoroutine;
    private Coroutine queuedMusicCoroutine;
    private Coroutine gameplayMixerFadeCoroutine;
    /// <summary>
    /// Nullable so the first Update always differs from the current flag and starts a fade.
    /// </summary>
    private bool? gameplayMixerHasActiveRun;
    private const string MusicSoundPrefix = "MusicSound";

    /// <summary>
    /// Name of the exposed mixer parameter that the run fade writes.
    /// </summary>
    private const string GameplayVolumeParameter = "Gameplay";
    /// <summary>
    /// Decibel level used as silence for the gameplay mixer.
    /// </summary>
    private const float GameplayMutedVolumeDb = -80f;
    private const float GameplayFadeDuration = 1f;

    void Awake()
    {
        if (Instance != null)
        {
            // Keeps the first instance; the duplicate returns before it touches Instance or
            // creates a dialog source.
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        // Created once here and recreated in PlayDialogSound if it is later destroyed.
        dialogSource = CreateAudioSource("DialogSound", dialogMixerGroup);
    }

    private void Update()
    {
        if (gameplayMixerGroup == null)
            return;

        bool hasActiveRun = GameManager.Instance != null && GameManager.Instance.HasActiveRun;
        // Reacts only to changes in the flag, so a fade starts once per transition rather than
        // every frame.
        if (gameplayMixerHasActiveRun == hasActiveRun)
            return;

        gameplayMixerHasActiveRun = hasActiveRun;

        // Stops a fade still in progress so two coroutines never write the parameter at once; the
        // new fade starts from the parameter's current value, so a reversal continues from where
        // the old fade stopped.
        if (gameplayMixerFadeCoroutine != null)
            StopCoroutine(gameplayMixerFadeCoroutine);

        gameplayMixerFadeCoroutine = StartCoroutine(FadeGameplayMixer(hasActiveRun));
    }

    /// <summary>
    /// Fades the gameplay parameter in or out over one second of unscaled time, interpolating in
    /// linear amplitude rather than decibels.
    /// </summary>
    private IEnumerator FadeGameplayMixer(bool fadeIn)
    {
        var mixer = gameplayMixerGroup.audioMixer;
        float targetVolumeDb = fadeIn ? 0f : GameplayMutedVolumeDb;
        float startVolumeDb;

        // GetFloat fails when the parameter is not exposed; the start is then assumed to be the
        // opposite end of the fade.
        if (!mixer.GetFloat(GameplayVolumeParameter, out startVolumeDb))
            startVolumeDb = fadeIn ? GameplayMutedVolumeDb : 0f;

        // Converts decibels to amplitude: 0 dB gives 1.0 and -80 dB gives 0.0001.
        float startAmplitude = Mathf.Pow(10f, startVolumeDb / 20f);
        float targetAmplitude = Mathf.Pow(10f, targetVolumeDb / 20f);
        // 10^-4 is the -80 dB floor and keeps Log10 finite. Halfway through a fade-in, amplitude
        // is about 0.50005, which is about -6 dB.
        float minimumAmplitude = Mathf.Pow(10f, -4f);
        float elapsed = 0f;

        while (elapsed < GameplayFadeDuration)
        {
            // Unscaled time keeps the fade running while the game is paused; adding before
            // computing t means the first frame already moves.
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / GameplayFadeDuration);
            float amplitude = Mathf.Lerp(startAmplitude, targetAmplitude, t);
            float volumeDb = 20f * Mathf.Log10(Mathf.Max(amplitude, minimumAmplitude));
            mixer.SetFloat(GameplayVolumeParameter, volumeDb);
            yield return null;
        }

        // Sets the exact target, since the last loop frame may land slightly off it.
        mixer.SetFloat(GameplayVolumeParameter, targetVolumeDb);
        gameplayMixerFadeCoroutine = null;
    }

    // --- Public API ---

    /// <summary>Play a UI sound. Optionally pitch it up with cooldown-based rapid-play detection.</summary>
    public void PlayUISound(AudioResource audio, bool pitchUp = false)
    {
        // With pitchUp, repeated calls within the cooldown rise in pitch through the UI pitch
        // state; otherwise the pitch stays at 1.
        float pitch = pitchUp ? GetSoundPitch(audio, uiSoundPitchStates, uiPitchUpCooldown, uiPitchUpStep, uiMaxPitch) : 1f;
        PlaySound(audio, uiMixerGroup, "UISound", pitch: pitch);
    }

    /// <summary>Play a UI sound with an explicit pitch.</summary>
    public void PlayUISound(AudioResource audio, float pitch)
    {
        // A pitch of zero or below is raised to 0.01.
        PlaySound(audio, uiMixerGroup, "UISound", pitch: Mathf.Max(0.01f, pitch));
    }

    /// <summary>Play a dialog sound with the given pitch (no pitch-up).</summary>
    public void PlayDialogSound(AudioClip audio, float pitch = 1f)
    {
        if (audio == null)
        {
            return;
        }

        if (dialogSource == null)
        {
            dialogSource = CreateAudioSource("DialogSound", dialogMixerGroup);
        }

        // Pitch is a property of the shared source, so it also shifts any earlier one-shot still
        // sounding on it.
        dialogSource.pitch = Mathf.Max(0.01f, pitch);
        dialogSource.PlayOneShot(audio);
    }

    /// <summary>Play a queued gameplay sound. Optionally pitch it up.</summary>
    public void PlayGameSound(AudioResource audio, bool pitchUp = false)
    {
        if (audio == null)
        {
            return;
        }

        // Creates the queue for a resource on its first use.
        if (!soundQueues.TryGetValue(audio, out Queue<QueuedSoundRequest> queue))
        {
            queue = new Queue<QueuedSoundRequest>();
            soundQueues[audio] = queue;
        }

        // With the default size of 10, an eleventh pending request for the same resource is
        // discarded with no log.
        if (queue.Count >= maxQueueSize)
            return;

        queue.Enqueue(new QueuedSoundRequest { audio = audio, pitchUp = pitchUp });

        // StartCoroutine runs ProcessSoundQueue up to its first yield, and it adds the key to
        // processingQueues there, so further calls in the same frame only enqueue.
        if (!processingQueues.Contains(audio))
            StartCoroutine(ProcessSoundQueue(audio));
    }

    /// <summary>Play a gameplay sound right away, bypassing the FIFO queue.</summary>
    public void PlayGameSoundHighPriority(AudioResource audio)
    {
        // Plays at once at pitch 1 on the gameplay group; the source is not returned and destroys
        // itself when finished.
        PlaySound(audio, gameplayMixerGroup, "GameSoundHighPriority");
    }

    /// <summary>Play a gameplay sound immediately, bypassing the FIFO queue. Useful when overlapping
    /// with another sound is acceptable and the sound should not wait behind the queue.</summary>
    public AudioSource PlayGameSoundImmediate(AudioResource audio)
    {
        // Returns the source so the caller can end it early with StopSound; otherwise it destroys
        // itself when playback ends.
        return PlaySound(audio, gameplayMixerGroup, "GameSoundImmediate");
    }

    /// <summary>Stop an audio source and destroy its GameObject.</summary>
    public void StopSound(AudioSource source)
    {
        if (source == null)
            return;

        // Music collections may still hold this source; CleanupMusicSources prunes those entries
        // once it is destroyed.
        source.Stop();
        Destroy(source.gameObject);
    }

    /// <summary>Play an ambience sound (looping, no deduplication).</summary>
    public void PlayAmbienceSound(AudioResource audio)
    {
        // Looping sources skip DestroyWhenFinished, so each call adds a new source that lives
        // until StopSound.
        PlaySound(audio, ambienceMixerGroup, "AmbienceSound", loop: true);
    }

    /// <summary>Play a music sound. Reuses active cached loops and otherwise creates one AudioSource per resource.</summary>
    public void PlayMusicSound(AudioResource audio, bool loop = true)
    {
        if (audio == null)
            return;

        // Prunes destroyed sources so the cache lookup below cannot return a dead source.
        CleanupMusicSources();

        // Only looping requests reuse a cached source; a non-looping request always creates a new
        // one.
        if (loop && musicSources.TryGetValue(audio, out AudioSource source))
        {
            // Shuffled sources keep loop off because their coroutine advances clips when each one
            // ends.
            if (!shuffledMusicStates.ContainsKey(source))
                source.loop = true;
            // Restores full volume in case a fade left the source at 0: the current clip's volume
            // for shuffled sources, 1 otherwise.
            source.volume = GetMusicTargetVolume(source);
            // Remove returns true only if a crossfade paused this source, so only paused sources
            // get UnPause.
            if (pausedMusicSources.Remove(source))
                source.UnPause();
            if (!source.isPlaying)
                source.Play();
            return;
        }

        // RegisterMusicSource overwrites any cached source for this resource; the older source
        // stays in the active list.
        AudioSource source2 = CreateMusicSource(audio, loop);
        if (source2 != null)
            RegisterMusicSource(source2, audio);
    }

    /// <summary>Wait until current music fades out, then play this music.</summary>
    public void QueueMusicSound(AudioResource audio, bool loop = true)
    {
        if (audio == null)
            return;

        // Only the latest queued request is kept; an earlier waiting one is cancelled.
        if (queuedMusicCoroutine != null)
        {
            StopCoroutine(queuedMusicCoroutine);
            queuedMusicCoroutine = null;
        }

        CleanupMusicSources();

        // Paused sources report isPlaying false, so music paused by a crossfade does not delay the
        // queued track.
        if (!HasActiveMusicPlayback())
        {
            PlayMusicSound(audio, loop);
            return;
        }

        queuedMusicCoroutine = StartCoroutine(PlayQueuedMusicWhenReady(audio, loop));
    }

    /// <summary>Stop all active music sources.</summary>
    public void StopAllMusic()
    {
        // Destroys paused sources too; shuffle and fade-out coroutines then end on their own once
        // their source is null.
        foreach (AudioSource source in activeMusicSources)
        {
            if (source != null)
            {
                source.Stop();
                Destroy(source.gameObject);
            }
        }

        activeMusicSources.Clear();
        musicSources.Clear();
        pausedMusicSources.Clear();
        shuffledMusicStates.Clear();
        musicTransitionSources.Clear();

        // Stopped here because their collections were just cleared.
        if (musicCrossfadeCoroutine != null)
        {
            StopCoroutine(musicCrossfadeCoroutine);
            musicCrossfadeCoroutine = null;
        }

        if (queuedMusicCoroutine != null)
        {
            StopCoroutine(queuedMusicCoroutine);
            queuedMusicCoroutine = null;
        }
    }

    /// <summary>Fade out a specific music source over the given duration, then destroy it.</summary>
    public void FadeOutMusicSound(AudioResource audio, float duration)
    {
        if (audio == null)
            return;

        CleanupMusicSources();

        if (musicSources.TryGetValue(audio, out AudioSource source) && source != null)
            StartCoroutine(FadeOutMusicSource(source, audio, duration));
    }

    /// <summary>
    /// Fades one source to silence over real time, then stops it, removes it from every music
    /// collection and destroys it.
    /// </summary>
    private IEnumerator FadeOutMusicSource(AudioSource source, AudioResource audio, float duration)
    {
        float startingVolume = source.volume;
        float elapsed = 0f;
        // A 0.01 floor avoids division by zero for a zero or negative duration.
        duration = Mathf.Max(0.01f, duration);
        // Keeps the shuffle routine from resetting the volume during the fade.
        musicTransitionSources.Add(source);

        while (source != null && elapsed < duration)
        {
            // t is computed before elapsed grows, so the first frame holds the starting volume and
            // the last stays slightly above 0 until Stop.
            source.volume = Mathf.Lerp(startingVolume, 0f, elapsed / duration);
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        // The source was destroyed elsewhere during the fade; Unity's null check ends the routine.
        if (source == null)
            yield break;

        source.Stop();
        activeMusicSources.Remove(source);
        pausedMusicSources.Remove(source);
        shuffledMusicStates.Remove(source);
        musicTransitionSources.Remove(source);
        // Removes the cache entry only if it still points to this source and not to a newer source
        // for the same resource.
        if (musicSources.TryGetValue(audio, out AudioSource cachedSource) && cachedSource == source)
            musicSources.Remove(audio);
        Destroy(source.gameObject);
    }

    /// <summary>Crossfade active music into the next resource without losing the previous track's remaining playback.</summary>
    public void CrossfadeMusicSound(AudioResource nextAudio, float fadeOutDuration, float fadeInDuration, bool loopNext = true, float trackEndFadeDuration = 0f)
    {
        // Crossfade with no second playlist; a trackEndFadeDuration above 0 adds fades at each
        // track's edges for shuffled music.
        StartMusicCrossfade(nextAudio, null, 0f, fadeOutDuration, fadeInDuration, loopNext, trackEndFadeDuration);
    }

    /// <summary>
    /// mixedTrackChance is the chance for each track to come from mixedAudio's clips; it applies
    /// only when both resources are infinite-shuffle containers.
    /// </summary>
    public void CrossfadeMixedMusicSound(AudioResource nextAudio, AudioResource mixedAudio, float mixedTrackChance, float fadeOutDuration, float fadeInDuration, bool loopNext = true, float trackEndFadeDuration = 0f)
    {
        StartMusicCrossfade(nextAudio, mixedAudio, mixedTrackChance, fadeOutDuration, fadeInDuration, loopNext, trackEndFadeDuration);
    }

    private void StartMusicCrossfade(AudioResource nextAudio, AudioResource mixedAudio, float mixedTrackChance, float fadeOutDuration, float fadeInDuration, bool loopNext, float trackEndFadeDuration)
    {
        if (nextAudio == null)
            return;

        // Cancels a queued track so it cannot start after this crossfade.
        if (queuedMusicCoroutine != null)
        {
            StopCoroutine(queuedMusicCoroutine);
            queuedMusicCoroutine = null;
        }

        // Interrupts a running crossfade; the sources it was fading keep whatever volume they had
        // reached.
        if (musicCrossfadeCoroutine != null)
        {
            StopCoroutine(musicCrossfadeCoroutine);
            musicCrossfadeCoroutine = null;
        }

        // A stopped crossfade cannot remove its own transition marks, so the set is cleared before
        // the new one starts.
        musicTransitionSources.Clear();
        CleanupMusicSources();
        musicCrossfadeCoroutine = StartCoroutine(CrossfadeMusicRoutine(nextAudio, mixedAudio, mixedTrackChance, fadeOutDuration, fadeInDuration, loopNext, trackEndFadeDuration));
    }

    // --- Internal ---

    private AudioSource PlaySound(AudioResource audio, AudioMixerGroup mixerGroup, string prefix, bool loop = false, float pitch = 1f)
    {
        if (audio == null)
        {
            return null;
        }

        // Children of the manager survive scene loads because the manager's GameObject is
        // DontDestroyOnLoad.
        GameObject soundObj = new GameObject($"{prefix}_{audio.name}");
        soundObj.transform.SetParent(transform, false);

        AudioSource source = soundObj.AddComponent<AudioSource>();
        source.resource = audio;
        source.outputAudioMixerGroup = mixerGroup;
        // Fully 2D, so the listener's position does not affect the sound.
        source.spatialBlend = 0f;
        source.loop = loop;
        // Sets pitch only when it differs from 1, leaving the AudioSource default otherwise.
        if (!Mathf.Approximately(pitch, 1f))
            source.pitch = pitch;
        source.Play();

        if (loop)
        {
            // Unity treats lower priority numbers as more important, so 80 ranks loops above the
            // default of 128.
            source.priority = 80;
            return source;
        }

        // Non-looping sources clean themselves up once playback ends.
        StartCoroutine(DestroyWhenFinished(soundObj, source));
        return source;
    }

    /// <summary>
    /// Creates a music source; only looping infinite-shuffle containers get a manual shuffle state,
    /// and everything else plays as a plain resource.
    /// </summary>
    private AudioSource CreateMusicSource(AudioResource audio, bool loop, float trackEndFadeDuration = 0f, AudioResource mixedAudio = null, float mixedTrackChance = 0f)
    {
        if (!loop || !TryGetInfiniteShuffleClips(audio, out List<ShuffledMusicClip> clips))
            return PlaySound(audio, musicMixerGroup, MusicSoundPrefix, loop);

        AudioSource source = CreateAudioSource("MusicSound_" + audio.name, musicMixerGroup);
        source.priority = 80;
        // Loop is off so isPlaying turns false at each clip's end and the shuffle routine picks
        // the next clip.
        source.loop = false;

        ShuffledMusicState state = new ShuffledMusicState
        {
            fadeDuration = Mathf.Max(0f, trackEndFadeDuration)
        };
        state.clips.AddRange(clips);
        ConfigureMixedTracks(state, audio, mixedAudio, mixedTrackChance);

        shuffledMusicStates[source] = state;
        // If no first track can be drawn, the state and object are discarded and the resource
        // plays normally instead.
        if (!PlayNextShuffledTrack(source, state))
        {
            shuffledMusicStates.Remove(source);
            Destroy(source.gameObject);
            return PlaySound(audio, musicMixerGroup, MusicSoundPrefix, loop);
        }

        StartCoroutine(PlayShuffledMusicRoutine(source, state));
        return source;
    }

    private bool PlayNextShuffledTrack(AudioSource source, ShuffledMusicState state)
    {
        if (source == null || state == null)
            return false;

        // Random.value lies in [0,1], so with a chance of 0.25 about one track in four comes from
        // the mixed list.
        bool useMixedClips = state.mixedClips.Count > 0 && Random.value < state.mixedTrackChance;
        List<ShuffledMusicClip> playlist = useMixedClips ? state.mixedClips : state.clips;
        List<ShuffledMusicClip> shuffleBag = useMixedClips ? state.mixedShuffleBag : state.shuffleBag;

        // If the chosen list yields nothing, the other list is tried before giving up.
        if (!TryTakeShuffledTrack(playlist, shuffleBag, state.currentClip, out ShuffledMusicClip element))
        {
            playlist = useMixedClips ? state.clips : state.mixedClips;
            shuffleBag = useMixedClips ? state.shuffleBag : state.mixedShuffleBag;
            if (!TryTakeShuffledTrack(playlist, shuffleBag, state.currentClip, out element))
                return false;
        }

        state.currentClip = element.clip;
        state.currentVolume = element.volume;
        source.resource = state.currentClip;
        // With edge fades on, the track starts silent and the shuffle routine raises it.
        source.volume = state.fadeDuration > 0f ? 0f : state.currentVolume;
        source.Play();
        return true;
    }

    private static bool TryTakeShuffledTrack(List<ShuffledMusicClip> clips, List<ShuffledMusicClip> shuffleBag, AudioClip currentClip, out ShuffledMusicClip element)
    {
        // A fresh shuffle pass starts only when the bag is empty, so every clip plays once per
        // pass.
        if (shuffleBag.Count == 0)
            RefillShuffleBag(clips, shuffleBag, currentClip);
        if (shuffleBag.Count == 0)
        {
            element = null;
            return false;
        }

        // Draws from the end for cheap removal; the end is also where RefillShuffleBag keeps the
        // last-played clip away from.
        int index = shuffleBag.Count - 1;
        element = shuffleBag[index];
        shuffleBag.RemoveAt(index);
        return true;
    }

    private static void RefillShuffleBag(List<ShuffledMusicClip> clips, List<ShuffledMusicClip> shuffleBag, AudioClip currentClip)
    {
        shuffleBag.AddRange(clips);

        // Fisher–Yates shuffle; Random.Range's integer upper bound is exclusive, so i + 1 lets an
        // element stay in place.
        for (int i = shuffleBag.Count - 1; i > 0; i--)
        {
            int swapIndex = Random.Range(0, i + 1);
            ShuffledMusicClip hold = shuffleBag[i];
            shuffleBag[i] = shuffleBag[swapIndex];
            shuffleBag[swapIndex] = hold;
        }

        // Prevents a repeat across passes. Clips A, B, C with A just played: a shuffle of [B, C,
        // A] would draw A next, so A swaps with the front to give [A, C, B], and B is drawn.
        if (shuffleBag.Count > 1 && shuffleBag[shuffleBag.Count - 1].clip == currentClip)
        {
            ShuffledMusicClip hold = shuffleBag[0];
            shuffleBag[0] = shuffleBag[shuffleBag.Count - 1];
            shuffleBag[shuffleBag.Count - 1] = hold;
        }
    }

    private void ConfigureMixedTracks(ShuffledMusicState state, AudioResource primaryAudio, AudioResource mixedAudio, float mixedTrackChance)
    {
        // Reset first, because a crossfade reconfigures an existing state and must drop its old
        // mixed list.
        state.mixedClips.Clear();
        state.mixedShuffleBag.Clear();
        state.mixedTrackChance = 0f;

        // The same resource, a missing resource or a non-positive chance leaves the mixed list
        // empty, so only primary clips play.
        if (mixedAudio == null || mixedAudio == primaryAudio || mixedTrackChance <= 0f)
            return;
        if (!TryGetInfiniteShuffleClips(mixedAudio, out List<ShuffledMusicClip> clips))
            return;

        state.mixedClips.AddRange(clips);
        state.mixedTrackChance = Mathf.Clamp01(mixedTrackChance);
    }

    /// <summary>
    /// Reads an AudioRandomContainer's settings by reflection and returns its enabled clips only
    /// when it is set to Shuffle and Infinite.
    /// </summary>
    private bool TryGetInfiniteShuffleClips(AudioResource audio, out List<ShuffledMusicClip> clips)
    {
        clips = new List<ShuffledMusicClip>();
        // Compares the type by full name before any reflection; every other resource type returns
        // false.
        if (audio == null || audio.GetType().FullName != "UnityEngine.Audio.AudioRandomContainer")
            return false;

        try
        {
            System.Type resourceType = audio.GetType();
            var playbackModeProperty = resourceType.GetProperty("playbackMode", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var loopModeProperty = resourceType.GetProperty("loopMode", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            object playbackMode = playbackModeProperty?.GetValue(audio);
            object loopMode = loopModeProperty?.GetValue(audio);
            // Enum values are compared by their names through ToString.
            if (playbackMode?.ToString() != "Shuffle" || loopMode?.ToString() != "Infinite")
                return false;

            var containerVolumeProperty = resourceType.GetProperty("volume", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // A missing volume property counts as 1.
            float containerVolume = System.Convert.ToSingle(containerVolumeProperty?.GetValue(audio) ?? 1f);
            var elementsProperty = resourceType.GetProperty("elements", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (!(elementsProperty?.GetValue(audio) is System.Array elements))
                return false;

            foreach (object element in elements)
            {
                if (element == null)
                    continue;

                System.Type elementType = element.GetType();
                var enabledProperty = elementType.GetProperty("enabled", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var audioClipProperty = elementType.GetProperty("audioClip", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // A missing enabled property counts as enabled.
                bool enabled = System.Convert.ToBoolean(enabledProperty?.GetValue(element) ?? true);
                if (!enabled || !(audioClipProperty?.GetValue(element) is AudioClip clip) || clip == null)
                    continue;

                var volumeProperty = elementType.GetProperty("volume", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                float elementVolume = System.Convert.ToSingle(volumeProperty?.GetValue(element) ?? 1f);
                clips.Add(new ShuffledMusicClip
                {
                    clip = clip,
                    volume = Mathf.Clamp01(containerVolume * elementVolume)
                });
            }
        }
        catch (System.Exception exception)
        {
            // Any reflection failure logs a warning and empties the list, so callers fall back to
            // plain playback.
            Debug.LogWarning("Could not read shuffled music resource '" + audio.name + "': " + exception.Message, audio);
            clips.Clear();
        }

        return clips.Count > 0;
    }

    /// <summary>
    /// Runs for the life of a shuffled source: it starts the next clip when one ends and applies
    /// edge fades every frame.
    /// </summary>
    private IEnumerator PlayShuffledMusicRoutine(AudioSource source, ShuffledMusicState state)
    {
        while (source != null)
        {
            // Paused or externally faded sources are skipped untouched; this check comes first
            // because paused sources also report isPlaying false.
            if (pausedMusicSources.Contains(source) || musicTransitionSources.Contains(source))
            {
                yield return null;
                continue;
            }

            if (!source.isPlaying)
            {
                // The routine ends if no track can be drawn; the source then stays silent.
                if (!PlayNextShuffledTrack(source, state))
                    yield break;
                yield return null;
                continue;
            }

            // Without edge fades, the clip's volume is simply held each frame.
            if (state.fadeDuration <= 0f || state.currentClip == null)
            {
                float baseVolume = HasValidMusicVolume(state.currentVolume) ? state.currentVolume : 1f;
                source.volume = baseVolume;
                yield return null;
                continue;
            }

            // source.time is a position in the clip, so dividing by pitch gives real seconds; Abs
            // and the 0.01 floor keep the divisor positive.
            float pitch = Mathf.Max(0.01f, Mathf.Abs(source.pitch));
            float playedDuration = source.time / pitch;
            float remainingDuration = Mathf.Max(0f, state.currentClip.length - source.time) / pitch;
            // The factor rises over the first fadeDuration and falls over the last. With a 120 s
            // clip, a 2 s fade and pitch 1: at 1 s the factor is min(0.5, 1) = 0.5, and at 119.5 s
            // it is min(1, 0.25) = 0.25.
            float fadeFactor = Mathf.Min(Mathf.Clamp01(playedDuration / state.fadeDuration), Mathf.Clamp01(remainingDuration / state.fadeDuration));
            float currentBaseVolume = HasValidMusicVolume(state.currentVolume) ? state.currentVolume : 1f;
            source.volume = currentBaseVolume * fadeFactor;
            yield return null;
        }
    }

    private static bool HasValidMusicVolume(float volume)
    {
        // Zero or less also counts as invalid, so a track whose stored volume is 0 plays at 1.
        return !float.IsNaN(volume) && !float.IsInfinity(volume) && volume > 0f;
    }

    /// <summary>
    /// The volume a music source should rest at: its shuffle state's current clip volume if it has
    /// one, else 1.
    /// </summary>
    private float GetMusicTargetVolume(AudioSource source)
    {
        if (source == null)
            return 1f;

        if (shuffledMusicStates.TryGetValue(source, out ShuffledMusicState state))
        {
            float volume = state.currentVolume;
            return HasValidMusicVolume(volume) ? volume : 1f;
        }

        return 1f;
    }

    /// <summary>
    /// One enabled container element, with its combined, clamped volume.
    /// </summary>
    private class ShuffledMusicClip
    {
        public AudioClip clip;
        public float volume;
    }

    /// <summary>
    /// Per-source shuffle playback state: the full lists, bags holding the remaining draws of the
    /// current pass, and the current clip for repeat avoidance and fade timing.
    /// </summary>
    private class ShuffledMusicState
    {
        public AudioClip currentClip;
        public float fadeDuration;
        public float mixedTrackChance;
        public readonly List<ShuffledMusicClip> clips = new List<ShuffledMusicClip>();
        public readonly List<ShuffledMusicClip> shuffleBag = new List<ShuffledMusicClip>();
        public readonly List<ShuffledMusicClip> mixedClips = new List<ShuffledMusicClip>();
        public readonly List<ShuffledMusicClip> mixedShuffleBag = new List<ShuffledMusicClip>();
        public float currentVolume = 1f;
    }

    /// <summary>
    /// Creates a silent, unstarted 2D source under the manager; no coroutine destroys it, so the
    /// caller owns its lifetime.
    /// </summary>
    private AudioSource CreateAudioSource(string sourceName, AudioMixerGroup mixerGroup)
    {
        GameObject sourceObj = new GameObject(sourceName);
        sourceObj.transform.SetParent(transform, false);

        AudioSource source = sourceObj.AddComponent<AudioSource>();
        source.outputAudioMixerGroup = mixerGroup;
        source.spatialBlend = 0f;
        source.playOnAwake = false;
        return source;
    }

    private void RegisterMusicSource(AudioSource source, AudioResource musicResource)
    {
        if (source == null)
            return;

        CleanupMusicSources();
        // Prevents duplicates when a source is registered again.
        if (!activeMusicSources.Contains(source))
            activeMusicSources.Add(source);

        if (musicResource != null)
            musicSources[musicResource] = source;
    }

    private void CleanupMusicSources()
    {
        // Unity's == null is true for destroyed objects, so this drops sources destroyed
        // elsewhere.
        activeMusicSources.RemoveAll((AudioSource source) =>
        {
            return source == null;
        });

        pausedMusicSources.RemoveWhere((AudioSource source) =>
        {
            return source == null;
        });

        // Keys are collected first because a dictionary cannot be changed while it is enumerated.
        List<AudioResource> resourcesToRemove = new List<AudioResource>();
        foreach (KeyValuePair<AudioResource, AudioSource> pair in musicSources)
        {
            if (pair.Value == null)
                resourcesToRemove.Add(pair.Key);
        }

        for (int i = 0; i < resourcesToRemove.Count; i++)
            musicSources.Remove(resourcesToRemove[i]);
    }

    /// <summary>
    /// True while any registered music source is audibly playing; paused sources do not count.
    /// </summary>
    public bool HasActiveMusicPlayback()
    {
        CleanupMusicSources();

        for (int i = 0; i < activeMusicSources.Count; i++)
        {
            AudioSource source = activeMusicSources[i];
            if (source != null && source.isPlaying)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Fades every other playing music source to 0 and pauses it, then starts or resumes nextAudio
    /// and fades it up to its target volume.
    /// </summary>
    private IEnumerator CrossfadeMusicRoutine(AudioResource nextAudio, AudioResource mixedAudio, float mixedTrackChance, float fadeOutDuration, float fadeInDuration, bool loopNext, float trackEndFadeDuration)
    {
        CleanupMusicSources();

        List<AudioSource> sourcesToFadeOut = new List<AudioSource>();
        AudioSource fadeInSource = null;
        // Reuses the cached source for nextAudio if one exists, so returning to a track resumes
        // it.
        musicSources.TryGetValue(nextAudio, out fadeInSource);

        // An existing shuffled source takes the new edge-fade and mix settings.
        if (fadeInSource != null && shuffledMusicStates.TryGetValue(fadeInSource, out ShuffledMusicState nextState))
        {
            nextState.fadeDuration = Mathf.Max(0f, trackEndFadeDuration);
            ConfigureMixedTracks(nextState, nextAudio, mixedAudio, mixedTrackChance);
        }

        for (int i = 0; i < activeMusicSources.Count; i++)
        {
            AudioSource source = activeMusicSources[i];
            if (source != null && source.isPlaying && source != fadeInSource)
                sourcesToFadeOut.Add(source);
        }

        // The target is already the only track playing, so its volume is restored and no fade is
        // needed.
        if (sourcesToFadeOut.Count == 0 && fadeInSource != null && fadeInSource.isPlaying)
        {
            fadeInSource.volume = GetMusicTargetVolume(fadeInSource);
            musicCrossfadeCoroutine = null;
            yield break;
        }

        if (sourcesToFadeOut.Count > 0)
        {
            float elapsed = 0f;
            fadeOutDuration = Mathf.Max(0.01f, fadeOutDuration);
            List<float> startingVolumes = new List<float>(sourcesToFadeOut.Count);
            for (int i = 0; i < sourcesToFadeOut.Count; i++)
            {
                musicTransitionSources.Add(sourcesToFadeOut[i]);
                // Starting volumes are recorded so each source fades from its own level.
                startingVolumes.Add(sourcesToFadeOut[i] != null ? sourcesToFadeOut[i].volume : 0f);
            }

            while (elapsed < fadeOutDuration)
            {
                float t = elapsed / fadeOutDuration;
                for (int i = 0; i < sourcesToFadeOut.Count; i++)
                {
                    AudioSource source = sourcesToFadeOut[i];
                    if (source != null)
                        source.volume = Mathf.Lerp(startingVolumes[i], 0f, t);
                }

                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            for (int i = 0; i < sourcesToFadeOut.Count; i++)
            {
                AudioSource source = sourcesToFadeOut[i];
                if (source != null)
                {
                    source.volume = 0f;
                    // Paused rather than destroyed, so a later crossfade or PlayMusicSound back to
                    // it resumes from the same position.
                    source.Pause();
                    pausedMusicSources.Add(source);
                    musicTransitionSources.Remove(source);
                }
            }
        }

        if (fadeInSource == null)
        {
            // CreateMusicSource starts playback at once; the volume is set to 0 below in the same
            // frame, before any sound is heard.
            fadeInSource = CreateMusicSource(nextAudio, loopNext, trackEndFadeDuration, mixedAudio, mixedTrackChance);
            if (fadeInSource == null)
            {
                musicCrossfadeCoroutine = null;
                yield break;
            }
            RegisterMusicSource(fadeInSource, nextAudio);
        }
        else if (pausedMusicSources.Remove(fadeInSource))
        {
            // Resumes a source that an earlier crossfade paused.
            fadeInSource.UnPause();
        }

        if (!fadeInSource.isPlaying)
            fadeInSource.Play();

        float targetFadeInVolume = GetMusicTargetVolume(fadeInSource);
        if (!HasValidMusicVolume(targetFadeInVolume))
            targetFadeInVolume = 1f;

        // Marked so the shuffle routine does not override the fade-in; once it is unmarked, edge
        // fades resume.
        musicTransitionSources.Add(fadeInSource);
        fadeInSource.volume = 0f;
        float fadeInElapsed = 0f;
        fadeInDuration = Mathf.Max(0.01f, fadeInDuration);

        while (fadeInElapsed < fadeInDuration)
        {
            float t = fadeInElapsed / fadeInDuration;
            fadeInSource.volume = Mathf.Lerp(0f, targetFadeInVolume, t);
            fadeInElapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        if (fadeInSource != null)
        {
            // Sets the exact target, since the last loop frame stops short of it.
            fadeInSource.volume = targetFadeInVolume;
            musicTransitionSources.Remove(fadeInSource);
        }

        musicCrossfadeCoroutine = null;
    }

    /// <summary>
    /// Polls each frame until no music is audibly playing; looping tracks must be faded, paused or
    /// stopped before this continues.
    /// </summary>
    private IEnumerator PlayQueuedMusicWhenReady(AudioResource audio, bool loop)
    {
        while (HasActiveMusicPlayback())
            yield return null;

        PlayMusicSound(audio, loop);
        queuedMusicCoroutine = null;
    }

    /// <summary>
    /// Returns a pitch that rises for each play of a resource within the cooldown and resets after
    /// a longer gap.
    /// </summary>
    private float GetSoundPitch(AudioResource audio, Dictionary<AudioResource, SoundPitchState> pitchStates,
        float cooldown, float step, float maxPitch)
    {
        if (audio == null)
            return 1f;

        if (!pitchStates.TryGetValue(audio, out SoundPitchState state))
        {
            state = new SoundPitchState();
            pitchStates[audio] = state;
        }

        // Unscaled time, so pausing the game does not make separate plays count as rapid.
        float now = Time.unscaledTime;
        // A new state's lastPlayedTime is 0, so a first call made after the cooldown has passed
        // since startup resets the count to 0.
        float delta = now - state.lastPlayedTime;

        if (delta <= cooldown)
        {
            state.rapidPlayCount++;
        }
        else
        {
            state.rapidPlayCount = 0;
        }

        state.lastPlayedTime = now;
        // With a step of 0.03 and a cap of 1.2: plays give 1.0, 1.03, 1.06 and so on; the seventh
        // rapid repeat would reach 1.21 and is capped at 1.2.
        float pitch = Mathf.Min(1f + (state.rapidPlayCount * step), maxPitch);

        return pitch;
    }

    /// <summary>
    /// Drains one resource's queue, playing one request per wait interval and applying gameplay
    /// pitch-up if the request asks for it.
    /// </summary>
    private IEnumerator ProcessSoundQueue(AudioResource key)
    {
        processingQueues.Add(key);
        // The same queue object PlayGameSound adds to, so requests that arrive during the wait are
        // played by this loop.
        Queue<QueuedSoundRequest> queue = soundQueues[key];

        while (queue.Count > 0)
        {
            QueuedSoundRequest request = queue.Dequeue();
            if (request.audio != null)
            {
                float pitch = request.pitchUp
                    ? GetSoundPitch(request.audio, gameSoundPitchStates, gamePitchUpCooldown, gamePitchUpStep, gameMaxPitch)
                    : 1f;
                PlaySound(request.audio, gameplayMixerGroup, "GameSoundQueued", pitch: pitch);
            }
            // The wait follows every sound, the last one included, before the key is released.
            yield return new WaitForSeconds(minTimeBetweenSounds);
        }

        // Once the queue is empty, the next PlayGameSound call starts a new coroutine.
        processingQueues.Remove(key);
    }

    /// <summary>
    /// Waits until a non-looping source stops, and keeps it while a crossfade has it paused, then
    /// removes it from the music collections and destroys its object.
    /// </summary>
    private IEnumerator DestroyWhenFinished(GameObject go, AudioSource source)
    {
        while (source != null && (source.isPlaying || pausedMusicSources.Contains(source)))
        {
            yield return null;
        }

        activeMusicSources.Remove(source);
        pausedMusicSources.Remove(source);
        // Removes the cache entry only if it still points to this source.
        if (source != null && source.resource != null &&
            musicSources.TryGetValue(source.resource, out AudioSource cachedSource) && cachedSource == source)
        {
            musicSources.Remove(source.resource);
        }
        Destroy(go);
    }

    /// <summary>
    /// One pending gameplay sound in a queue.
    /// </summary>
    private class QueuedSoundRequest
    {
        public AudioResource audio;
        public bool pitchUp;
    }

    /// <summary>
    /// Rapid-play tracking for one resource: the last play time and the number of consecutive plays
    /// within the cooldown.
    /// </summary>
    private class SoundPitchState
    {
        public float lastPlayedTime;
        public int rapidPlayCount;
    }
}
