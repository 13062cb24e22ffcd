/*
 * Decides the priority class for a running process from its CPU usage and from timed rules. A
 * ProcessConfiguration first picks a base priority from usage thresholds held as PriorityPoints.
 * Each enabled ProcessRule whose Conditions all hold then overrides that base. A Condition tests
 * CPU usage or whether a named process is open, and when Time is non-zero the state must persist,
 * tracked by a Timer per process id. Conditions convert to and from readable text through ToString
 * and FromString, and ForgetId is the only path that removes a Timer created for an id.
 */
using System;
using System.Collections;
using System.Diagnostics;
using SmartPrioritizer;
using Smart_Prioritizer_Installer;

/// <summary>
/// Per-id state for a timed Condition: Passing records that the condition held on the previous
/// test, and Clock records Module1.clock() divided by 1000 at the moment it began holding.
/// </summary>
public class Timer
{
    public int Id;
    public float Clock;
    public bool Passing;
}

public class Condition
{
    public ConditionTypes Type;
    public string Source;
    public sbyte Usage;
    public bool CompareAsLessThan;
    public float Time;

    /// <summary>
    /// One Timer per process id, created on demand by GetTimer.
    /// </summary>
    private ArrayList Timers;

    public Condition(ConditionTypes type, string source, byte usage, bool compareaslessthan, float time)
    {
        Type = type; Source = source; Usage = (sbyte)usage; CompareAsLessThan = compareaslessthan; Time = time;
        Timers = new ArrayList();
    }

    /// <summary>
    /// Returns whether the condition has held for at least Time. For example, with Time 5 and the
    /// condition true at clock 10, 12 and 15, the first test starts the timer and returns false, 12
    /// returns false (2 &lt; 5), and 15 returns true (5 &gt;= 5).
    /// </summary>
    public bool Test(int Id, float ThisUsage)
    {
        Timer t;
        float test = 0;
        bool condition = false, met;
        bool byUsage = false;

        switch (Type)
        {
            case ConditionTypes.TotalProcessorUsage:
                test = Form1.GetInstance().GetUsageOf("Processor");
                byUsage = true;
                break;

            case ConditionTypes.ThisProcessesUsage:
                test = ThisUsage;
                byUsage = true;
                break;

            case ConditionTypes.AnotherProcessesUsage:
                test = Form1.GetInstance().GetUsageOf(Source);
                byUsage = true;
                break;

            case ConditionTypes.ProcessOpen:
                condition = Form1.GetInstance().GetProcessOpen(Source);
                break;

            case ConditionTypes.ProcessNotOpen:
                condition = !Form1.GetInstance().GetProcessOpen(Source);
                break;
        }
        // Comparisons are strict, so with Usage 50 a measured 50 fails both the less-than and
        // greater-than forms.
        if (byUsage)
        {
            if (CompareAsLessThan)
            {
                condition = test < Usage;
            }
            else
            {
                condition = test > Usage;
            }
        }

        met = false;
        // A zero duration returns the raw result and never creates a Timer for this id.
        if (Time == 0f) { return condition; }

        t = GetTimer(Id);
        if (condition)
        {
            // The first passing test only starts the clock, so it returns false even though the
            // condition holds.
            if (!t.Passing)
            {
                t.Passing = true;
                t.Clock = (float)(Module1.clock() / 1000d);
            }
            else
            {
                float now = (float)(Module1.clock() / 1000d);
                if ((double)now - t.Clock >= Time) { met = true; }
            }
        }
        else
        {
            // Any failing test resets the timer, so the duration must be met again without a
            // break.
            t.Passing = false;
        }
        return met;
    }

    /// <summary>
    /// GetTimer adds a Timer when the id is unknown, which this Remove then takes out again,
    /// leaving the list unchanged.
    /// </summary>
    public void ForgetId(int Id)
    {
        Timers.Remove(GetTimer(Id));
    }

    /// <summary>
    /// Produces the text FromString parses. Open and not-open conditions omit the sign and
    /// percentage.
    /// </summary>
    public override string ToString()
    {
        string sign = CompareAsLessThan ? "< " : "> ";
        string str = null;

        switch (Type)
        {
            case ConditionTypes.TotalProcessorUsage:
                str = "Total Processor Usage is " + sign + Usage + "% for " + Time + " seconds";
                break;

            case ConditionTypes.ThisProcessesUsage:
                str = "This Process' Usage is " + sign + Usage + "% for " + Time + " seconds";
                break;

            case ConditionTypes.AnotherProcessesUsage:
                str = Source + "'s Usage is " + sign + Usage + "% for " + Time + " seconds";
                break;

            case ConditionTypes.ProcessOpen:
                str = Source + " is open for " + Time + " seconds";
                break;

            case ConditionTypes.ProcessNotOpen:
                str = Source + " is not open for " + Time + " seconds";
                break;
        }
        return str;
    }

    /// <summary>
    /// Detects the condition type by marker phrases and falls back to TotalProcessorUsage with a
    /// null Source when none match. For other processes' usage and for open or not-open conditions,
    /// Source is the text before the marker.
    /// </summary>
    public static Condition FromString(string str)
    {
        ConditionTypes conditionType = ConditionTypes.TotalProcessorUsage;
        string source = null;

        if (str.Contains("Total Processor Usage is "))
        { conditionType = ConditionTypes.TotalProcessorUsage; }
        else if (str.Contains("This Process' Usage is "))
        { conditionType = ConditionTypes.ThisProcessesUsage; }
        else if (str.Contains("'s Usage is "))
        {
            conditionType = ConditionTypes.AnotherProcessesUsage;
            source = str.Substring(0, str.IndexOf("'s Usage is"));
        }
        else if (str.Contains(" is open for "))
        {
            conditionType = ConditionTypes.ProcessOpen;
            source = str.Substring(0, str.IndexOf(" is open for "));
        }
        else if (str.Contains(" is not open for "))
        {
            conditionType = ConditionTypes.ProcessNotOpen;
            source = str.Substring(0, str.IndexOf(" is not open for "));
        }

        int percent = str.IndexOf("%");

        byte usage = 0;
        if (percent > -1)
        {
            // The usage is the token between the last space before '%' and the '%'; for "Total
            // Processor Usage is > 80% for 5 seconds" that is "80".
            int usageStart = str.LastIndexOf(" ", percent) + 1;
            usage = Convert.ToByte(str.Substring(usageStart, percent - usageStart));
        }
        bool less = false;
        // Less-than is chosen when a '<' appears anywhere in the text.
        if (str.IndexOf("<") > -1)
        { less = true; }

        // The duration is the token just before the last " seconds", so "... for 5 seconds" yields
        // 5.
        int secs = str.LastIndexOf(" seconds");
        int timeStart = str.LastIndexOf(" ", secs - 1) + 1;
        float time = (float)Convert.ToDecimal(str.Substring(timeStart, secs - timeStart));

        return new Condition(conditionType, source, usage, less, time);
    }

    /// <summary>
    /// Linear search by id; on a miss it stores and returns a new Timer whose Passing is false.
    /// </summary>
    private Timer GetTimer(int Id)
    {
        for (int indexofid = 0; indexofid < Timers.Count; indexofid++)
        {
            if (Id == ((Timer)Timers[indexofid]).Id)
            {
                return (Timer)Timers[indexofid];
            }
        }

        Timer newtimer = new Timer();
        newtimer.Id = Id;
        Timers.Add(newtimer);
        return newtimer;
    }
}

public class ProcessRule
{
    public string Name;
    public bool Enabled;
    public ArrayList Conditions;
    public ProcessPriorityClass Priority;

    public ProcessRule(ProcessPriorityClass priority)
    {
        Priority = priority;
        Conditions = new ArrayList();
    }

    /// <summary>
    /// A disabled rule or one without conditions never applies.
    /// </summary>
    public bool GetStatus(int Id, float Usage)
    {
        if (!Enabled) { return false; }
        if (Conditions.Count == 0) { return false; }

        bool status = true;
        for (int ic = 0; ic < Conditions.Count; ic++)
        {
            // The non-short-circuit & runs Test on every condition even after one fails, so each
            // timer keeps being started or reset on every poll.
            status = ((Condition)Conditions[ic]).Test(Id, Usage) & status;
        }

        return status;
    }

    public void ForgetId(int Id)
    {
        for (int ic = 0; ic < Conditions.Count; ic++)
        {
            ((Condition)Conditions[ic]).ForgetId(Id);
        }
    }
}

/// <summary>
/// A usage threshold paired with a priority. linearPriority maps the six priority classes to 0
/// (Idle) through 5 (RealTime).
/// </summary>
internal class PriorityPoint
{
    public sbyte Usage;
    public ProcessPriorityClass Priority;

    /// <summary>
    /// Sets Priority through the linearPriority setter; a value outside 0 to 5 leaves Priority at
    /// its default.
    /// </summary>
    public PriorityPoint(sbyte usage, sbyte priority)
    {
        Usage = usage;
        linearPriority = priority;
    }

    public PriorityPoint(sbyte usage, ProcessPriorityClass priority)
    {
        Usage = usage;
        Priority = priority;
    }

    public PriorityPoint() { }

    public sbyte linearPriority
    {
        get
        {
            switch (Priority)
            {
                case ProcessPriorityClass.Idle:
                    return 0;
                case ProcessPriorityClass.BelowNormal:
                    return 1;
                case ProcessPriorityClass.Normal:
                    return 2;
                case ProcessPriorityClass.AboveNormal:
                    return 3;
                case ProcessPriorityClass.High:
                    return 4;
                case ProcessPriorityClass.RealTime:
                    return 5;
            }
            // Any priority class outside the six mapped ones reads as -1.
            return -1;
        }
        set
        {
            switch (value)
            {
                case 0:
                    Priority = ProcessPriorityClass.Idle;
                    break;
                case 1:
                    Priority = ProcessPriorityClass.BelowNormal;
                    break;
                case 2:
                    Priority = ProcessPriorityClass.Normal;
                    break;
                case 3:
                    Priority = ProcessPriorityClass.AboveNormal;
                    break;
                case 4:
                    Priority = ProcessPriorityClass.High;
                    break;
                case 5:
                    Priority = ProcessPriorityClass.RealTime;
                    break;
            }
        }
    }
}

internal class ProcessConfiguration
{
    public bool Active;
    public ArrayList PriorityPoints;
    public ArrayList ProcessRules;
    public string ProcessName;

    private ArrayList instances;

    public ProcessConfiguration(string processName)
    {
        ProcessName = processName;
        Active = false;

        PriorityPoints = new ArrayList();
        // Seeds a 0% Normal point so DeterminePriority has a base.
        PriorityPoints.Add(new PriorityPoint(0, ProcessPriorityClass.Normal));
        ProcessRules = new ArrayList();
    }

    /// <summary>
    /// Each priority point whose Usage is at or below the given usage overwrites p, and the first
    /// point applies even when it is above. For points (0, Normal) and (50, High), a usage of 70
    /// gives High and a usage of 30 gives Normal. Every rule is then evaluated in order, and the
    /// last one whose status is true wins.
    /// </summary>
    public ProcessPriorityClass DeterminePriority(int Id, float Usage)
    {
        ProcessPriorityClass p = ProcessPriorityClass.Normal;

        for (int ipp = 0; ipp < PriorityPoints.Count; ipp++)
        {
            PriorityPoint pp = (PriorityPoint)PriorityPoints[ipp];
            if (pp.Usage <= Usage || (pp.Usage > Usage && ipp == 0))
            { p = pp.Priority; }
        }

        for (int ipr = 0; ipr < ProcessRules.Count; ipr++)
        {
            ProcessRule pr = (ProcessRule)ProcessRules[ipr];
            if (pr.GetStatus(Id, Usage))
            {
                p = pr.Priority;
            }
        }

        return p;
    }

    /// <summary>
    /// Clears this id's timers from every condition of every rule.
    /// </summary>
    public void ForgetId(int Id)
    {
        for (int ipr = 0; ipr < ProcessRules.Count; ipr++)
        {
            ((ProcessRule)ProcessRules[ipr]).ForgetId(Id);
        }
    }
}
