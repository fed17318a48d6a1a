/*
 * Persists game state as pretty-printed JSON, one file per profile under the persistent-data Saves
 * folder, plus named snapshots in a Named subfolder. Static state holds the active profile and a
 * pending playtime value; a negative value means none is pending. Load stores the file's playtime
 * there and pushes it into the gameplay timer if one exists, and Save later prefers the live
 * timer, then the pending value, then the data's own value. Named saves are whole-file copies
 * between the active profile file and the Named folder. Every profile or save name passes the same
 * validation before any path is built.
 */
using System;
using System.IO;
using UnityEngine;

public class SaveSystem
{
    private const string SAVE_EXTENSION = ".sav";
    private const string DEFAULT_PROFILE_NAME = "profilenull";
    private const int MAX_NAMED_SAVE_LENGTH = 64;

    private static readonly string SAVE_FOLDER = Application.persistentDataPath + "/Saves/";
    private static string activeProfileName = DEFAULT_PROFILE_NAME;
    /// <summary>
    /// Negative means no loaded playtime is waiting. Load sets it, TrySetActiveProfile clears it to
    /// -1, and DeleteSave sets it to 0.
    /// </summary>
    private static float pendingLoadedPlaytimeSeconds = -1f;

    public static string ActiveProfileName => activeProfileName;

    public static void Save(SaveData data)
    {
        try
        {
            data.research.MarkAsUsed();
            // With a live timer at 90 seconds, playtimeSeconds becomes 90 and the legacy minutes
            // field becomes 1.5.
            data.playtimeSeconds = GetCurrentPlaytimeSeconds(data);
            // Keep the old field populated for previous builds.
            data.playtime = data.playtimeSeconds / 60f;

            if (!Directory.Exists(SAVE_FOLDER))
            {
                Directory.CreateDirectory(SAVE_FOLDER);
            }

            // This runs after the save is read, so the file always records the running build, not
            // the build that wrote it.
            PopulateBuildVersion(data);

            string json = JsonUtility.ToJson(data, true);
            string fullPath = GetActiveSavePath();
            File.WriteAllText(fullPath, json);

            Debug.Log($"Save data saved to: {fullPath}");
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to save data: {e.Message}");
        }
    }

    public static SaveData Load()
    {
        SaveData data = GetSaveData();
        pendingLoadedPlaytimeSeconds = data.GetPlaytimeSeconds();
        // If no timer exists yet, the value stays pending and ApplyLoadedPlaytimeToTimer can be
        // called again later once one does.
        ApplyLoadedPlaytimeToTimer();
        return data;
    }

    public static SaveData Load(string profileName)
    {
        if (!TrySetActiveProfile(profileName, out string error))
        {
            Debug.LogError(error);
            // With an invalid name, the active profile and pending playtime stay as they were, and
            // the caller gets fresh data rather than null.
            return CreateNewSaveData();
        }

        return Load();
    }

    public static void ApplyLoadedPlaytimeToTimer()
    {
        if (pendingLoadedPlaytimeSeconds < 0f || GameplayTimer.Instance == null)
        {
            return;
        }

        GameplayTimer.Instance.SetTimer(pendingLoadedPlaytimeSeconds);
    }

    public static SaveData GetSaveData()
    {
        return GetSaveData(activeProfileName);
    }

    public static SaveData GetSaveData(string profileName)
    {
        if (!TryGetSavePath(profileName, out string fullPath, out string error))
        {
            Debug.LogError(error);
            // Every failure path returns fresh data stamped with the current version, never null,
            // so callers cannot tell a missing file from a bad one except through the log.
            return CreateNewSaveData();
        }

        try
        {
            if (File.Exists(fullPath))
            {
                string json = File.ReadAllText(fullPath);
                SaveData data = JsonUtility.FromJson<SaveData>(json);
                // This keeps the version the file was written with, because Save overwrites
                // buildVersionNumber.
                data.loadedBuildVersionNumber = data.buildVersionNumber;

                Debug.Log($"Save data loaded from: {fullPath}");
                return data;
            }

            Debug.Log("Save file not found. Creating new SaveData.");
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to load save data: {e.Message}");
        }

        return CreateNewSaveData();
    }

    public static bool HasSaveData()
    {
        return HasSaveData(activeProfileName);
    }

    public static bool HasSaveData(string profileName)
    {
        return TryGetSavePath(profileName, out string fullPath, out _) && File.Exists(fullPath);
    }

    public static bool TrySetActiveProfile(string profileName, out string error)
    {
        if (!TryGetSavePath(profileName, out _, out error))
        {
            return false;
        }

        activeProfileName = profileName;
        // The pending playtime belonged to the previous profile, so it is dropped to keep Save
        // from writing it into the new one.
        pendingLoadedPlaytimeSeconds = -1f;
        return true;
    }

    public static bool TryCreateNamedSave(string saveName, out string error)
    {
        if (!TryGetNamedSavePath(saveName, out string destinationPath, out error))
        {
            return false;
        }

        // The active file on disk is copied as it is, so unsaved in-memory progress is not
        // included.
        string activePath = GetActiveSavePath();
        try
        {
            if (!File.Exists(activePath))
            {
                error = "Current save data could not be found.";
                return false;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
            // The overwrite flag means an existing named save with the same name is replaced.
            File.Copy(activePath, destinationPath, true);
            Debug.Log($"Named save \"{saveName}\" saved to: {destinationPath}");
            error = "";
            return true;
        }
        catch (Exception e)
        {
            error = $"Failed to save \"{saveName}\": {e.Message}";
            Debug.LogError(error);
            return false;
        }
    }

    public static bool TryActivateNamedSave(string saveName, out string error)
    {
        if (!TryGetNamedSavePath(saveName, out string sourcePath, out error))
        {
            return false;
        }

        try
        {
            if (!File.Exists(sourcePath))
            {
                error = $"Save \"{saveName}\" was not found.";
                return false;
            }

            string json = File.ReadAllText(sourcePath);
            // The text is parsed before the active file is replaced, so an unreadable snapshot
            // leaves the current save untouched. Only the file changes here; a later Load is
            // needed to bring it into memory and the timer.
            if (JsonUtility.FromJson<SaveData>(json) == null)
            {
                error = $"Save \"{saveName}\" is invalid.";
                return false;
            }

            Directory.CreateDirectory(SAVE_FOLDER);
            File.WriteAllText(GetActiveSavePath(), json);
            Debug.Log($"Named save \"{saveName}\" activated from: {sourcePath}");
            error = "";
            return true;
        }
        catch (Exception e)
        {
            error = $"Failed to load \"{saveName}\": {e.Message}";
            Debug.LogError(error);
            return false;
        }
    }

    public static void DeleteSave()
    {
        DeleteSave(activeProfileName);
    }

    public static void DeleteSave(string profileName)
    {
        if (!TryGetSavePath(profileName, out string fullPath, out string error))
        {
            Debug.LogError(error);
            return;
        }

        try
        {
            // The timer is reset even when no file exists, so a later Save on this profile starts
            // from zero.
            pendingLoadedPlaytimeSeconds = 0f;
            GameplayTimer.Instance?.ResetTimer();

            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
                Debug.Log("Save file deleted.");
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to delete save file: {e.Message}");
        }
    }

    private static float GetCurrentPlaytimeSeconds(SaveData data)
    {
        if (GameplayTimer.Instance != null)
        {
            return GameplayTimer.Instance.ElapsedTime;
        }

        if (pendingLoadedPlaytimeSeconds >= 0f)
        {
            return pendingLoadedPlaytimeSeconds;
        }

        // This is reached only when no timer exists and nothing is pending, so the data's own
        // stored value is written back unchanged.
        return data.GetPlaytimeSeconds();
    }

    private static void PopulateBuildVersion(SaveData data)
    {
        data.version = Application.version;
        data.buildVersionNumber = Application.version;
    }

    private static SaveData CreateNewSaveData()
    {
        var data = new SaveData();
        PopulateBuildVersion(data);
        return data;
    }

    private static string GetActiveSavePath()
    {
        return Path.Combine(SAVE_FOLDER, activeProfileName + SAVE_EXTENSION);
    }

    private static bool TryGetSavePath(string profileName, out string fullPath, out string error)
    {
        if (!TryValidateSaveName(profileName, "Profile", out error))
        {
            fullPath = "";
            return false;
        }

        fullPath = Path.Combine(SAVE_FOLDER, profileName + SAVE_EXTENSION);
        return true;
    }

    private static bool TryGetNamedSavePath(string saveName, out string fullPath, out string error)
    {
        if (!TryValidateSaveName(saveName, "Save", out error))
        {
            fullPath = "";
            return false;
        }

        // Because validated names cannot contain separators or dots, the path always stays inside
        // the Named subfolder.
        fullPath = Path.Combine(SAVE_FOLDER, "Named", saveName + SAVE_EXTENSION);
        return true;
    }

    private static bool TryValidateSaveName(string saveName, string label, out string error)
    {
        if (string.IsNullOrWhiteSpace(saveName))
        {
            error = $"A {label.ToLowerInvariant()} name is required.";
            return false;
        }

        // A 65-character name fails here, while a 64-character name passes this check.
        if (saveName.Length > MAX_NAMED_SAVE_LENGTH)
        {
            error = $"{label} names cannot exceed {MAX_NAMED_SAVE_LENGTH} characters.";
            return false;
        }

        foreach (char character in saveName)
        {
            // Letters and digits here include non-ASCII ones, because char.IsLetterOrDigit accepts
            // any Unicode letter or digit.
            if (!char.IsLetterOrDigit(character) && character != '-' && character != '_')
            {
                error = $"{label} names may only contain letters, numbers, hyphens, and underscores.";
                return false;
            }
        }

        error = "";
        return true;
    }

}
