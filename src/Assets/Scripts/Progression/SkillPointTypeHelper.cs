/// <summary>
/// Converts between DefenderType, SkillPointType and CurrencyType by integer arithmetic. A
/// skill-point value is the defender's value plus 100, so a defender with value 3 maps to 103,
/// except GoldenKnight, which maps to Knight. A skill point becomes a currency by a direct cast of
/// the same number. TryFromCurrencyType reverses that cast only when the number is a defined
/// SkillPointType.
/// </summary>
public static class SkillPointTypeHelper
{
    private const int FirstSkillPointId = 100;

    public static SkillPointType FromDefenderType(DefenderType defenderType)
    {
        if (defenderType == DefenderType.GoldenKnight)
        {
            return SkillPointType.Knight;
        }

        return (SkillPointType)(FirstSkillPointId + (int)defenderType);
    }

    public static DefenderType ToDefenderType(SkillPointType skillPointType)
    {
        return (DefenderType)((int)skillPointType - FirstSkillPointId);
    }

    public static CurrencyType ToCurrencyType(SkillPointType skillPointType)
    {
        return (CurrencyType)skillPointType;
    }

    public static bool TryFromCurrencyType(CurrencyType currencyType, out SkillPointType skillPointType)
    {
        int rawSkillPoint = (int)currencyType;
        if (System.Enum.IsDefined(typeof(SkillPointType), rawSkillPoint))
        {
            skillPointType = (SkillPointType)rawSkillPoint;
            return true;
        }

        skillPointType = default;
        return false;
    }
}
