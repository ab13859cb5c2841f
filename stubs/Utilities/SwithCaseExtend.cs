// Stand-in replacement for part of the Wlniao framework, written from its callers in src/.
using System;
using System.Collections.Generic;

namespace Wlniao
{
    /// <summary>State of a fluent switch: the value tested, the action fed by the matching case, and whether one matched.</summary>
    public class SwithCase<TCase, TOther>
    {
        public TCase Value;
        public Action<TOther> Action;
        public bool Matched;
    }

    public static class SwithCaseExtend
    {
        public static SwithCase<TCase, TOther> Switch<TCase, TOther>(this TCase value, Action<TOther> action) =>
            new SwithCase<TCase, TOther> { Value = value, Action = action };

        /// <summary>The first case equal to the value hands its result to the action.</summary>
        public static SwithCase<TCase, TOther> Case<TCase, TOther>(this SwithCase<TCase, TOther> sc, TCase option, TOther other)
        {
            if (!sc.Matched && EqualityComparer<TCase>.Default.Equals(sc.Value, option))
            {
                sc.Matched = true;
                sc.Action?.Invoke(other);
            }
            return sc;
        }

        /// <summary>Runs the action with the default only when no case matched.</summary>
        public static void Default<TCase, TOther>(this SwithCase<TCase, TOther> sc, TOther other)
        {
            if (!sc.Matched) sc.Action?.Invoke(other);
        }
    }
}
