// Stand-in for DDay.iCal, written for this project (the library is not served here).
// Only the members the code calls; the recurrence work is handed on to Ical.Net (RFC 5545).
using System;
using System.Collections.Generic;
using System.Linq;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;

namespace DDay.iCal
{
    public enum FrequencyType { Secondly, Minutely, Hourly, Daily, Weekly, Monthly, Yearly } // same order as Ical.Net's

    public interface IWeekDay
    {
        DayOfWeek DayOfWeek { get; }
        /// <summary>The n-th such day in the period (e.g. 2 in BYDAY=2TU, -1 in -1FR), or null for every one.</summary>
        int? Offset { get; }
    }

    public class WeekDay : IWeekDay
    {
        public WeekDay(DayOfWeek day, int? offset = null) { DayOfWeek = day; Offset = offset; }
        public DayOfWeek DayOfWeek { get; }
        public int? Offset { get; }
    }

    /// <summary>An RRULE, from its text ("FREQ=WEEKLY;BYDAY=MO") or from its properties.</summary>
    public class RecurrencePattern
    {
        readonly Ical.Net.DataTypes.RecurrencePattern _rule;

        public RecurrencePattern() { _rule = new Ical.Net.DataTypes.RecurrencePattern(); ByDay = new List<IWeekDay>(); }

        public RecurrencePattern(string value)
        {
            _rule = new Ical.Net.DataTypes.RecurrencePattern(value);
            ByDay = _rule.ByDay.Select(d => (IWeekDay)new WeekDay(d.DayOfWeek, d.Offset)).ToList();
        }

        public FrequencyType Frequency { get => (FrequencyType)_rule.Frequency; set => _rule.Frequency = (Ical.Net.FrequencyType)value; }
        public DayOfWeek FirstDayOfWeek { get => _rule.FirstDayOfWeek; set => _rule.FirstDayOfWeek = value; }
        public IList<IWeekDay> ByDay { get; set; }

        internal Ical.Net.DataTypes.RecurrencePattern ToIcal()
        {
            var r = new Ical.Net.DataTypes.RecurrencePattern();
            r.CopyFrom(_rule);
            r.ByDay = (ByDay ?? new List<IWeekDay>()).Select(d => d.Offset.HasValue
                ? new Ical.Net.DataTypes.WeekDay(d.DayOfWeek, d.Offset.Value) : new Ical.Net.DataTypes.WeekDay(d.DayOfWeek)).ToList();
            return r;
        }
    }

    /// <summary>A date and time; a UTC value is kept as UTC, any other is a floating (local) time.</summary>
    public class iCalDateTime : IFormattable
    {
        public iCalDateTime(DateTime value) { Value = value; }
        public DateTime Value { get; }
        public DateTime Local => Value.Kind == DateTimeKind.Utc ? Value.ToLocalTime() : DateTime.SpecifyKind(Value, DateTimeKind.Local);
        public DateTime UTC => Value.Kind == DateTimeKind.Utc ? Value : DateTime.SpecifyKind(Value, DateTimeKind.Local).ToUniversalTime();
        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
        public override string ToString() => Value.ToString();

        internal CalDateTime ToIcal() =>
            Value.Kind == DateTimeKind.Utc ? new CalDateTime(Value, "UTC", true) : new CalDateTime(DateTime.SpecifyKind(Value, DateTimeKind.Unspecified), true);

        internal static iCalDateTime From(CalDateTime d) =>
            new iCalDateTime(d.IsUtc ? DateTime.SpecifyKind(d.Value, DateTimeKind.Utc) : d.Value);
    }

    public class Period
    {
        public Period(iCalDateTime startTime) { StartTime = startTime; }
        public iCalDateTime StartTime { get; }
    }

    public class Occurrence
    {
        public Occurrence(Period period) { Period = period; }
        public Period Period { get; }
    }

    /// <summary>An event that starts at Start and repeats by its RecurrenceRules.</summary>
    public class RecurringComponent
    {
        public iCalDateTime Start { get; set; }
        public IList<RecurrencePattern> RecurrenceRules { get; } = new List<RecurrencePattern>();

        /// <summary>The occurrences that start from startTime to endTime, both included, in order.</summary>
        public IList<Occurrence> GetOccurrences(DateTime startTime, DateTime endTime)
        {
            var ev = new CalendarEvent { DtStart = Start.ToIcal() };
            foreach (var rule in RecurrenceRules) ev.RecurrenceRules.Add(rule.ToIcal());
            var from = new iCalDateTime(startTime).ToIcal();
            return ev.GetOccurrences(from, null)
                .Select(o => iCalDateTime.From(o.Period.StartTime))
                .TakeWhile(s => s.Value <= endTime)
                .Where(s => s.Value >= startTime)
                .Select(s => new Occurrence(new Period(s)))
                .ToList();
        }
    }
}
