/*
 * Declares the achievement identifiers; each member takes an implicit integer from zero in
 * declaration order, so inserting or reordering members shifts every later value.
 */
namespace AmazingPrincessSarah
{
    public enum AchievementType
    {
        TROPHY_THANK_YOU_FOR_WATCHING,
        TROPHY_PRINCESS_SAVE_THE_KING,
        TROPHY_THE_REAL_PEACEWALKER,
        TROPHY_WHAT_A_HEALTHY_GIRL,
        TROPHY_KILL_YOURSELF,
        TROPHY_THAT_WAS_REALLY_CLOSE,
        TROPHY_LETS_HAVE_A_QUICKIE,
        TROPHY_COMBO_KILL,
        TROPHY_WHAT_A_LOVELY_LEVEL,
        TROPHY_SLAP_THAT_FATTY_SLUT,
        TROPHY_THE_GREAT_KILLER_VAMPIRE,
        TROPHY_DESTROY_THE_EVIL,
    }
}
