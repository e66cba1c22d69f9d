namespace EltaTia.Core.Rules;

public static class DamageRules
{
    /// <summary>Rounds <paramref name="value"/> down (never below zero) to a multiple of <paramref name="step"/>.</summary>
    public static int RoundDown(int value, int step)
    {
        if (value <= 0)
        {
            return 0;
        }
        return value - (value % step);
    }

    /// <summary>RoundDown(ATK - DEF): the battle damage both sides take.</summary>
    public static int BattleDamage(int atk, int def, int step) => RoundDown(atk - def, step);
}
