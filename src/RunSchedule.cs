/*
 * Base for scheduled jobs that decides when a job is due. The configuration, set at construction
 * or later through SetConfig, is parsed by LoadSchedule into a mode with either an interval in
 * seconds or a list of times of day and day numbers. GetRemainingSeconds works out the wait until
 * the next run from the last run time, IsDue tests that wait, and MarkRun records a run so the
 * next slot moves forward. Derived classes supply ComputeSeconds and may override GetExtraDelay.
 */
using System;
using System.Linq;
using MelnoTec.Common;

internal abstract class RunSchedule
{
    private enum ScheduleMode
    {
        Interval,
        Daily,
        Weekly,
        Monthly,
        Yearly
    }

    private string name;
    private IConfig config;
    /// <summary>
    /// MinValue means the job has never run. In interval mode this makes it due at once, while
    /// calendar modes replace it with the load time, so no slot earlier than that is due.
    /// </summary>
    private DateTime lastRun;
    private int intervalSeconds;
    private ScheduleMode mode;
    private TimeSpan[] times;
    /// <summary>
    /// Positive day numbers count from 1 at the start of the week, month or year, and 0 is rejected
    /// on load. In month and year mode -1 is the last day; in week mode a negative number counts
    /// back from Monday, so -1 is the Sunday before.
    /// </summary>
    private int[] days;

    internal abstract int ComputeSeconds();

    public RunSchedule(string name, IConfig config)
    {
        lastRun = DateTime.MinValue;
        SetName(name);
        SetConfig(config);
    }

    public string Name()
    {
        return name;
    }

    private void SetName(string value)
    {
        name = value;
    }

    public IConfig Config
    {
        get
        {
            return config;
        }
    }

    /// <summary>
    /// Reloads the schedule at once, so a bad setting throws here; lastRun is kept across reloads.
    /// </summary>
    public void SetConfig(IConfig value)
    {
        config = value;
        LoadSchedule();
    }

    /// <summary>
    /// The job is due when less than one second remains, which after clamping means a remaining
    /// value of 0.
    /// </summary>
    public bool IsDue()
    {
        return GetRemainingSeconds() < 1;
    }

    public int GetRemainingSeconds()
    {
        // Starts at int.MaxValue so that the smallest wait over all configured times wins.
        int remaining = int.MaxValue;
        if (mode == ScheduleMode.Interval)
        {
            if (lastRun == DateTime.MinValue)
                return 0;

            // Example: with an interval of 10 and the last run 4.7 s ago, elapsed truncates to 4
            // and 6 s remain.
            int elapsed = (int)(DateTime.Now - lastRun).TotalSeconds;
            remaining = intervalSeconds - elapsed;
            if (remaining <= 0)
                return 0;
            return remaining;
        }

        foreach (TimeSpan time in times)
        {
            DateTime next = DateTime.MaxValue;
            switch (mode)
            {
                case ScheduleMode.Daily:
                    // A time earlier than the last run moves to the next day. For example, with
                    // the last run today at 09:30, an 08:00 slot becomes tomorrow at 08:00, while
                    // a 10:00 slot stays today.
                    next = DateTime.Today + time;
                    if (next < lastRun)
                        next = next.AddDays(1);
                    break;

                case ScheduleMode.Weekly:
                {
                    // Steps back to Monday of the current week, so day 1 is Monday and day 7 is
                    // Sunday.
                    DateTime monday = DateTime.Today;
                    while (monday.DayOfWeek != DayOfWeek.Monday)
                        monday = monday.AddDays(-1);

                    next = DateTime.MaxValue;
                    foreach (int day in days)
                    {
                        DateTime candidate = day > 0 ? monday.AddDays(day - 1) : monday.AddDays(day);
                        candidate += time;
                        // Whole weeks are added until the slot is no longer before the last run,
                        // and the earliest slot over all days is kept.
                        while (candidate < lastRun)
                            candidate = candidate.AddDays(7);
                        if (candidate < next)
                            next = candidate;
                    }
                    break;
                }

                case ScheduleMode.Monthly:
                {
                    DateTime firstOfMonth = DateTime.Today.AddDays(1 - DateTime.Today.Day);
                    DateTime lastOfMonth = firstOfMonth.AddMonths(1).AddDays(-1);

                    next = DateTime.MaxValue;
                    foreach (int day in days)
                    {
                        // Day 1 is the first of the month and -1 is the last. AddMonths caps the
                        // day at the month's length, so a slot on the 31st moved into a 30-day
                        // month lands on the 30th.
                        DateTime candidate = day > 0 ? firstOfMonth.AddDays(day - 1) : lastOfMonth.AddDays(day + 1);
                        candidate += time;
                        while (candidate < lastRun)
                            candidate = candidate.AddMonths(1);
                        if (candidate < next)
                            next = candidate;
                    }
                    break;
                }

                case ScheduleMode.Yearly:
                {
                    // Day numbers here are days of the year, so day 32 is 1 February.
                    DateTime firstOfYear = DateTime.Today.AddDays(1 - DateTime.Today.DayOfYear);
                    DateTime lastOfYear = firstOfYear.AddYears(1).AddDays(-1);

                    next = DateTime.MaxValue;
                    foreach (int day in days)
                    {
                        DateTime candidate = day > 0 ? firstOfYear.AddDays(day - 1) : lastOfYear.AddDays(day + 1);
                        candidate += time;
                        while (candidate < lastRun)
                            candidate = candidate.AddYears(1);
                        if (candidate < next)
                            next = candidate;
                    }
                    break;
                }
            }

            // Rounded up, so a job is not due before its time (a truncated 0.5 s would run it early
            // and once more at the time); a time already passed leaves a value of 0 or less that is
            // clamped to 0 below, which makes the job due.
            remaining = Math.Min(remaining, (int)Math.Ceiling((next - DateTime.Now).TotalSeconds));
        }

        if (remaining >= 0)
            return remaining;
        return 0;
    }

    /// <summary>
    /// Recording the run pushes interval mode a full interval ahead and moves calendar slots before
    /// now to their next occurrence.
    /// </summary>
    public void MarkRun()
    {
        lastRun = DateTime.Now;
    }

    private void LoadSchedule()
    {
        // The interval defaults to 10 seconds and is read in every mode, though only interval mode
        // uses it.
        intervalSeconds = Config.GetIntSetting(ResourceText.GetString(1072005110), 10);
        string modeName = IConfigExt.GetStringSettingNonEmpty(Config, ResourceText.GetString(1072004617),
            ResourceText.GetString(1072005110));
        // The mode name is lower-cased before comparison; an unrecognised name throws with the
        // job's name in the message.
        modeName = modeName.ToLower();

        if (modeName == ResourceText.GetString(1072005110))
            mode = ScheduleMode.Interval;
        else if (modeName == ResourceText.GetString(1072004633))
            mode = ScheduleMode.Daily;
        else if (modeName == ResourceText.GetString(1072004655))
            mode = ScheduleMode.Weekly;
        else if (modeName == ResourceText.GetString(1072004642))
            mode = ScheduleMode.Monthly;
        else if (modeName == ResourceText.GetString(1072004662))
            mode = ScheduleMode.Yearly;
        else
            throw new Exception(ResourceText.GetString(1072004685) + modeName + ResourceText.GetString(1072004719)
                + Name() + ResourceText.GetString(1072004731));

        if (mode != ScheduleMode.Interval)
        {
            // Set only on the first load, so a reload keeps the recorded run.
            if (lastRun == DateTime.MinValue)
                lastRun = DateTime.Now;

            string[] timeValues = IConfigExt.GetSplitListSetting(Config, ResourceText.GetString(1072004741), ',');
            if (timeValues == null || timeValues.Length == 0)
                throw new Exception(ResourceText.GetString(1072004756) + Name() + ResourceText.GetString(1072004731));

            // Every value is checked before any is parsed, so one bad time throws without
            // replacing the stored times.
            foreach (string value in timeValues)
            {
                TimeSpan parsed;
                if (!TimeSpan.TryParse(value, out parsed))
                    throw new Exception(ResourceText.GetString(1072004805) + value + ResourceText.GetString(1072004719)
                        + Name() + ResourceText.GetString(1072004731));
            }

            times = timeValues.Select(v => TimeSpan.Parse(v)).ToArray();

            string[] dayValues = IConfigExt.GetStringSettingNonEmpty(Config, ResourceText.GetString(1072004838),
                ResourceText.GetString(1071985399)).Split(new char[] {','});
            // A day value that is not an integer, or is 0, throws with the job's name.
            if (dayValues.Length == 0 || dayValues.Any(v =>
                {
                    int day;
                    return !int.TryParse(v, out day) || day == 0;
                }))
                throw new Exception(ResourceText.GetString(1072004855) + Name() + ResourceText.GetString(1072004731));

            days = dayValues.Select(v => int.Parse(v)).ToArray();
        }
    }

    /// <summary>
    /// The base returns no extra delay; derived classes may add one.
    /// </summary>
    internal virtual int GetExtraDelay()
    {
        return 0;
    }
}
