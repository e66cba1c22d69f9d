/*
 * Builds a card's badge list in a fixed order: printed keywords, then gained ones, then hindering
 * keywords, then the cannot-attack and negated marks.
 */
using System.Collections.Generic;
using System.Linq;

namespace EltaTia.Client.Presentation
{
    public static partial class KeywordBadges
    {
        /// <summary>
        /// The marks for a card's keywords and locks: printed keywords, then gained ones, then what hinders it.
        /// </summary>
        public static IReadOnlyList<KeywordBadge> For(IReadOnlyList<string> keywords, bool cannotAttack, bool negated,
            IReadOnlyCollection<string>? printed)
        {
            // A null list counts as no keywords, and repeats collapse so each keyword gets one
            // badge.
            var all = (keywords ?? new string[0]).Distinct().ToList();
            // A hindering keyword is always marked as hindering, even when printed; with printed
            // null, every other keyword counts as gained.
            var badges = all.Where(k => !HinderingKeywords.Contains(k) && printed != null && printed.Contains(k))
                .Select(k => new KeywordBadge(IconId(k), k, BadgeKind.Printed))
                .Concat(all.Where(k => !HinderingKeywords.Contains(k) && (printed == null || !printed.Contains(k)))
                    .Select(k => new KeywordBadge(IconId(k), k, BadgeKind.Gained)))
                .Concat(all.Where(HinderingKeywords.Contains).Select(k => new KeywordBadge(IconId(k), k, BadgeKind.Hindering)))
                .ToList();
            // These two marks come last and use fixed English captions rather than keyword ids.
            if (cannotAttack) badges.Add(new KeywordBadge(CannotAttack, "Cannot attack", BadgeKind.Hindering));
            if (negated) badges.Add(new KeywordBadge(Negated, "Negated", BadgeKind.Hindering));
            return badges;
        }
    }
}
