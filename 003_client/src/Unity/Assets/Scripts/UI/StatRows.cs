using System.Collections.Generic;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.UI
{
    /// <summary>
    /// A card's ATK, DEF and HP as a row of stat chips, each an icon with its value. Hurt HP and
    /// stats raised or lowered from the printed ones wear their own classes.
    /// </summary>
    public static class StatRows
    {
        private static readonly string[] Kinds = { "atk", "def", "hp" };
        private static readonly string[] Names = { "ATK", "DEF", "HP" };

        /// <param name="values">The three values as shown, in the order ATK, DEF, HP.</param>
        /// <param name="named">Whether each value carries its stat's name beside it.</param>
        /// <param name="hurt">Whether HP is below its full value.</param>
        /// <param name="changes">Per stat, the sign of its change from the printed value, or null.</param>
        public static VisualElement Build(IReadOnlyList<string> values, bool named, bool hurt, VisualElement parent,
            IReadOnlyList<int> changes = null)
        {
            var row = Ui.Box("stat-rows", parent);
            for (int i = 0; i < values.Count && i < Kinds.Length; i++)
            {
                var chip = Ui.Box("stat stat--" + Kinds[i], row);
                Ui.Deco("stat-icon stat-icon--" + Kinds[i], chip);
                if (named)
                {
                    Ui.Label(Names[i], "stat-name", chip);
                }
                var value = Ui.Label(values[i], "stat-value", chip);
                int change = changes != null && i < changes.Count ? changes[i] : 0;
                value.EnableInClassList("stat-value--hurt", i == 2 && hurt);
                value.EnableInClassList("stat-value--down", change < 0);
                value.EnableInClassList("stat-value--up", change > 0);
            }
            return row;
        }
    }
}
