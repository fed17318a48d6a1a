// The difficulty test runs with this on (no troop XP, saves or Steam; the map opens); the game leaves it off.
public static class DifficultyTest
{
    public static bool IsActive;
}
