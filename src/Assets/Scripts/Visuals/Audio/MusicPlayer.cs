/*
 * Picks the background music for the current level. A coroutine waits for the intro and any active
 * music to finish, then crossfades the level's score mixed with the main score, or loops the main
 * score if no level score can be played. PlayLevelScore can be called at any time; during the
 * intro it only records the request. The coroutine later overwrites that request with the current
 * level's score whenever a level exists.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Serialization;

public class MusicPlayer : MonoBehaviour {
    [Header("Main Score")]
    [FormerlySerializedAs("musicResource")]
    [SerializeField] private UnityEngine.Audio.AudioResource mainScore;
    [Range(0f, 1f)]
    [SerializeField] private float mainScoreMixChance = 0.3f;

    [Header("Level Scores")]
    [SerializeField] private UnityEngine.Audio.AudioResource forestScore;
    [SerializeField] private UnityEngine.Audio.AudioResource swampScore;
    [SerializeField] private UnityEngine.Audio.AudioResource scorchedScore;
    [SerializeField] private UnityEngine.Audio.AudioResource gnomeScore;
    [SerializeField] private UnityEngine.Audio.AudioResource farmScore;
    [SerializeField] private UnityEngine.Audio.AudioResource magicScore;
    [SerializeField] private UnityEngine.Audio.AudioResource cursedScore;
    [SerializeField] private UnityEngine.Audio.AudioResource clownScore;
    [SerializeField] private UnityEngine.Audio.AudioResource mushroomScore;

    [Header("Score Transitions")]
    [Min(0f)]
    [SerializeField] private float fadeOutDuration = 1f;
    [Min(0f)]
    [SerializeField] private float fadeInDuration = 1f;
    [Min(0f)]
    [SerializeField] private float trackEndFadeDuration = 1f;

    /// <summary>
    /// Marks whether requestedScore holds a real request, since the enum field alone cannot tell an
    /// unset value from its default.
    /// </summary>
    private bool hasRequestedScore;
    private LevelScore requestedScore;

    private void Start() {
        StartQueueCoroutine();
    }

    public void StartQueueCoroutine() {
        // Stopping every coroutine first keeps only one queue loop running when this is called
        // again.
        StopAllCoroutines();
        StartCoroutine(QueueMusicWhenIntroFinishes());
    }

    public void PlayLevelScore(LevelScore score) {
        requestedScore = score;
        hasRequestedScore = true;

        if(GameManager.Instance != null && GameManager.Instance.introBeingPlayed) {
            return;
        }

        PlayRequestedScore();
    }

    IEnumerator QueueMusicWhenIntroFinishes() {
        while(GameManager.Instance != null && GameManager.Instance.introBeingPlayed) {
            yield return null;
        }

        while(AudioManager.Instance != null && AudioManager.Instance.HasActiveMusicPlayback()) {
            yield return null;
        }

        Level currentLevel = LevelManager.Instance != null ? LevelManager.Instance.CurrentLevel : null;
        if(currentLevel != null) {
            requestedScore = currentLevel.score;
            hasRequestedScore = true;
        }

        // Falls back to looping the main score when no score was requested or the requested score
        // has no assigned resource.
        if(!PlayRequestedScore() && AudioManager.Instance != null) {
            AudioManager.Instance.QueueMusicSound(mainScore, loop: true);
        }
    }

    bool PlayRequestedScore() {
        if(!hasRequestedScore || AudioManager.Instance == null) return false;

        UnityEngine.Audio.AudioResource scoreResource = GetScoreResource(requestedScore);
        if(scoreResource == null) return false;

        // The mix chance and the three fade durations are passed through unchanged, and the audio
        // manager decides how they are applied.
        AudioManager.Instance.CrossfadeMixedMusicSound(scoreResource, mainScore, mainScoreMixChance, fadeOutDuration, fadeInDuration, true, trackEndFadeDuration);
        return true;
    }

    UnityEngine.Audio.AudioResource GetScoreResource(LevelScore score) {
        switch(score) {
            case LevelScore.Forest: return forestScore;
            case LevelScore.Swamp: return swampScore;
            case LevelScore.Scorched: return scorchedScore;
            case LevelScore.Gnome: return gnomeScore;
            case LevelScore.Farm: return farmScore;
            case LevelScore.Magic: return magicScore;
            case LevelScore.Cursed: return cursedScore;
            case LevelScore.Clown: return clownScore;
            case LevelScore.Mushroom: return mushroomScore;
            // Unlisted scores give null, and unassigned ones give their null field, so
            // PlayRequestedScore reports false in both cases.
            default: return null;
        }
    }
}
