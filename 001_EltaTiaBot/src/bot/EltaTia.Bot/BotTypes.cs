/*
 * Declares the difficulty levels a bot can be set to, from easiest to hardest.
 */
namespace EltaTia.Bot;

public enum BotLevel
{
    Easy,
    Medium,
    Hard,
}
