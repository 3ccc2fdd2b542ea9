/*
 * Two immutable records: a rule string paired with the strings it applies to, and a date span
 * checked by year.
 */
using System;

namespace Meldero.Engine.Leibniz.DateBagText {
    public sealed record ObservedShift(string Rule, string[] AppliesTo);

    public sealed record DateRange(DateOnly? From, DateOnly? To) {
        /// <summary>
        /// Only the bounds' years are compared, so year 2020 passes a From of 2020-12-31; a null
        /// bound leaves that side open.
        /// </summary>
        public bool Includes(int year) {
            if (From is DateOnly f && year < f.Year) return false;
            if (To is DateOnly t && year > t.Year) return false;
            return true;
        }
    }
}
