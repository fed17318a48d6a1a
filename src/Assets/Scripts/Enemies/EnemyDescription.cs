/*
 * Holds an enemy's id, localized name, icon, tint and scale, and falls back to a spaced form of
 * the id when no localized name is set.
 */
using UnityEngine;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "EnemyDescription", menuName = "Game/Enemy Description", order = 11)]
public sealed class EnemyDescription : ScriptableObject
{
    public EnemyId enemyId;
    public LocalizedString localizedName = new LocalizedString();

    public Sprite icon;
    public Color color = Color.white;
    [Min(0f)]
    public float scale = 1f;

    public string GetLocalizedName()
    {
        if (localizedName != null && !localizedName.IsEmpty)
        {
            return localizedName.GetLocalizedString();
        }

        return GetFallbackName(enemyId);
    }

    /// <summary>
    /// Inserts a space before each capital that follows a non-capital, so "StoneGolem" becomes
    /// "Stone Golem" while "ABC" stays intact; walking backwards keeps earlier indices valid after
    /// each insertion.
    /// </summary>
    public static string GetFallbackName(EnemyId id)
    {
        if (id == EnemyId.None)
        {
            return string.Empty;
        }

        string value = id.ToString();
        for (int index = value.Length - 1; index > 0; index--)
        {
            if (char.IsUpper(value[index]) && !char.IsUpper(value[index - 1]))
            {
                value = value.Insert(index, " ");
            }
        }

        return value;
    }
}
