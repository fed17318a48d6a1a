/*
 * Reads and writes a single PlayerData as indented JSON in a Player folder under the application's
 * persistent data path. Both directions normalize the data. Failures are logged rather than
 * thrown, and loading falls back to a fresh PlayerData when the file is missing or unreadable.
 */
using System;
using System.IO;
using UnityEngine;

public static class PlayerSaveSystem
{
    /// <summary>
    /// Both paths are computed once, when the class is first used.
    /// </summary>
    private static readonly string PlayerDataFolder = Path.Combine(Application.persistentDataPath, "Player");
    private static readonly string PlayerDataPath = Path.Combine(PlayerDataFolder, "player-data.sav");

    public static void Save(PlayerData data)
    {
        if (data == null)
        {
            Debug.LogError("Failed to save player data: data is null.");
            return;
        }

        try
        {
            // Normalizing before writing means the file holds only the cleaned, de-duplicated
            // lists.
            data.Normalize();
            Directory.CreateDirectory(PlayerDataFolder);
            File.WriteAllText(PlayerDataPath, JsonUtility.ToJson(data, true));
            Debug.Log($"Player data saved to: {PlayerDataPath}");
        }
        catch (Exception e)
        {
            Debug.LogError("Failed to save player data: " + e.Message);
        }
    }

    public static PlayerData Load()
    {
        try
        {
            if (!File.Exists(PlayerDataPath))
            {
                Debug.Log("Player data file not found. Creating new PlayerData.");
                return new PlayerData();
            }

            string json = File.ReadAllText(PlayerDataPath);
            PlayerData data = JsonUtility.FromJson<PlayerData>(json);
            // A null result is turned into an exception so it takes the same logging and fallback
            // path as any other read error.
            if (data == null)
            {
                throw new InvalidDataException("Player data file did not contain valid data.");
            }

            data.Normalize();
            Debug.Log($"Player data loaded from: {PlayerDataPath}");
            return data;
        }
        catch (Exception e)
        {
            Debug.LogError("Failed to load player data: " + e.Message);
            // The unreadable file stays on disk until a later Save overwrites it.
            return new PlayerData();
        }
    }
}
