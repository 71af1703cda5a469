/*
 * Evaluates iCalendar recurrence rule strings with DDay.iCal, checking whether a recurring event
 * falls on a given day or listing its occurrences. Both query methods build the same component: a
 * pattern parsed from the rule, weeks starting on Monday, and the event start set as the component
 * start. Occurrences are then computed from that start up to the check date or an optional end
 * date.
 */
using DDay.iCal;
using System;
using System.Collections.Generic;

namespace EvteNix.Utils
{
    public class Utils
    {
        /// <summary>
        /// Returns true only if some occurrence starts, in local time, on the same calendar day as
        /// FechaComprobacion; the time of day is ignored. A null rule gives false.
        /// </summary>
        public static bool IsBetweenDate(DateTime FechaInicioEvento, string rule, DateTime FechaComprobacion)
        {
            if (rule == null) { return false; }

            RecurringComponent rc = new RecurringComponent();
            RecurrencePattern rp = new RecurrencePattern(rule);
            // This sets the rule's week start (WKST), which matters for weekly rules with an
            // interval above 1 and for week-number rules.
            rp.FirstDayOfWeek = DayOfWeek.Monday;
            rc.RecurrenceRules.Add(rp);
            rc.Start = new iCalDateTime(FechaInicioEvento);
            var occurrences = rc.GetOccurrences(FechaInicioEvento, FechaComprobacion);
            foreach (Occurrence o in occurrences)
            {
                DateTime startLocal = o.Period.StartTime.Local;
                if (FechaComprobacion.Date == startLocal.Date)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null for a null or empty rule; otherwise it returns occurrences from the event
        /// start to FechaFin if given, or else to FechaComprobacion.
        /// </summary>
        public static IList<Occurrence> OcurrenceDates(DateTime FechaInicioEvento, string rule, DateTime FechaComprobacion, DateTime? FechaFin = null)
        {
            if (string.IsNullOrEmpty(rule)) { return null; }

            RecurringComponent rc = new RecurringComponent();
            RecurrencePattern rp = new RecurrencePattern(rule);
            rp.FirstDayOfWeek = DayOfWeek.Monday;
            rc.RecurrenceRules.Add(rp);
            rc.Start = new iCalDateTime(FechaInicioEvento);
            // When FechaFin is given it replaces FechaComprobacion as the range end, and
            // FechaComprobacion is not used.
            if (FechaFin.HasValue) {
                var occurrences = rc.GetOccurrences(FechaInicioEvento, FechaFin.Value);
                return occurrences;
            }
            else {
                var occurrences = rc.GetOccurrences(FechaInicioEvento, FechaComprobacion);
                return occurrences;
            }

        }

        /// <summary>
        /// Builds a weekly rule on Sundays, evaluates it over a fixed range and reads each local
        /// start; it returns nothing and changes no state.
        /// </summary>
        public static void SetRule()
        {
            RecurrencePattern r = new RecurrencePattern()
            {
                ByDay = new List<IWeekDay>() { new WeekDay(DayOfWeek.Sunday) }
            ,
                Frequency = FrequencyType.Weekly
            };
            RecurringComponent rc = new RecurringComponent();
            rc.RecurrenceRules.Add(r);
            rc.Start = new iCalDateTime(Convert.ToDateTime("2013-6-1 00:00:00"));

            IList<Occurrence> occurrences = rc.GetOccurrences(Convert.ToDateTime("2013-6-30 23:59:59"), Convert.ToDateTime("2013-7-31 23:59:59"));

            foreach (Occurrence o in occurrences)
            {
                DateTime startLocal = o.Period.StartTime.Local;
            }
        }
    }
}
