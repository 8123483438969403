/*
 * Runs a background polling loop over a list of named schedules. Open starts a thread that
 * repeatedly calls ProcessJobs and then waits on an event for a delay recomputed from the
 * schedules. Close sets a stop flag and signals the event, so the wait ends at once. ProcessJobs
 * checks readiness, marks each due schedule as run, calls OnCycleCompleted and recalculates the
 * wait. SetJobs merges a new set of schedules into the list by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using MelnoTec.Common;


internal abstract class PollingWorker : SessionBase
{
    private List<RunSchedule> _configs = new List<RunSchedule>();
    private Thread _thread;
    /// <summary>
    /// A manual-reset event: once Close sets it, WaitOne returns immediately until Open resets it,
    /// so the loop exits without sleeping out the delay.
    /// </summary>
    private ManualResetEvent _stopFlag = new ManualResetEvent(false);
    private bool _stopingController;
    /// <summary>
    /// The 10,000 ms starting value is used only if the first cycle fails before
    /// CalculateNewSleepTime runs; every successful cycle replaces it.
    /// </summary>
    private int _waitTime = 10000;

    protected PollingWorker()
    {
    }

    protected abstract bool IsReady();
    protected abstract void OnCycleCompleted();

    private int WaitTime
    {
        get
        {
            return _waitTime;
        }
        set
        {
            _waitTime = value;
        }
    }

    private bool StopingController
    {
        get
        {
            return _stopingController;
        }
        set
        {
            _stopingController = value;
        }
    }


    public int ProcessJobs(bool ignoreTimeframe, bool forceRunOld)
    {
        int highestSleepTime = 0;

        try
        {
            if (!IsReady())
                throw new Exception("Start Controller failed.");

            foreach (RunSchedule config in _configs)
            {
                if (ignoreTimeframe || config.IsDue())
                {
                    // The stop check sits inside the due branch, so a stop request is noticed only
                    // when a due schedule is reached; the method then returns -1 without calling
                    // OnCycleCompleted.
                    if (StopingController)
                    {
                        Console.WriteLine("Abbruch wegen WindowsService Stop().");
                        return -1;
                    }
                    Logging.WriteInfo("Controller '{0}': Prozess wird gestartet...", config.Name());

                    // With forceRunOld the value is ComputeSeconds, otherwise GetExtraDelay, and
                    // the largest over all due schedules is returned. Example: values 5, 30 and 12
                    // give 30.
                    highestSleepTime = Math.Max(forceRunOld ? config.ComputeSeconds() : config.GetExtraDelay(), highestSleepTime);

                    Logging.WriteInfo("Controller '{0}': Prozess abgelaufen.", config.Name());
                    config.MarkRun();
                }
            }

            OnCycleCompleted();

            CalculateNewSleepTime();
        }
        catch (Exception ex)
        {
            Logging.WriteException(ex);
            // Any exception, including a failed IsReady check, makes the method return 4 and
            // leaves WaitTime at its previous value.
            highestSleepTime = 4;
        }

        return highestSleepTime;
    }


    public override void Dispose()
    {
        ReleaseResources(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void ReleaseResources(bool disposing)
    {
    }

    /// <summary>
    /// Resets the stop flag and event before starting so a previous Stop does not end the new
    /// thread at once.
    /// </summary>
    public override void Open()
    {
        // initialize Stopflag
        StopingController = false;
        _stopFlag.Reset();

        // start the thread
        _thread = new Thread(StartProcessing);
        _thread.IsBackground = true;
        _thread.Start();
    }

    private void StartProcessing()
    {
        try
        {
            // Run ImportThread
            while (!StopingController)
            {
                // The delay between cycles comes from WaitTime, not from the value ProcessJobs
                // returns.
                ProcessJobs(false, true);

                GC.Collect();

                _stopFlag.WaitOne(WaitTime);
            }
        }
        finally
        {
            try
            {
                Logging.WriteWarn("Thread '{0}' stopped.", GetType().Name);
            }
            catch
            {
            }
        }
    }

    public override void Close()
    {
        StopingController = true;
        _stopFlag.Set();
    }

    private void CalculateNewSleepTime()
    {
        // Example: remaining seconds of 0, 45 and 900 give a minimum of 0, which is raised to 1,
        // so the wait is 1000 ms; with no schedules the wait is 60 s.
        int newSleepTime = _configs.Count > 0 ? _configs.Min(cc => cc.GetRemainingSeconds()) : 60;   // Default 1 Min

        // in the range of 1 sec and 10 min
        if (newSleepTime < 1)
            newSleepTime = 1;
        if (newSleepTime > 600)
            newSleepTime = 600;

        WaitTime = newSleepTime * 1000;
    }

    protected bool SetJobs(IEnumerable<RunSchedule> newConfigs)
    {
        // Schedules whose Name() is absent from newConfigs are dropped first; ToArray materializes
        // the query so that removing items doesn't change the list while it is being enumerated.
        var configsToRemove = from oldCC in _configs
                              where !newConfigs.Any(newCC => newCC.Name().Equals(oldCC.Name()))
                              select oldCC;

        foreach (RunSchedule cc in configsToRemove.ToArray())
        {
            _configs.Remove(cc);
        }

        foreach (RunSchedule config in newConfigs)
        {
            RunSchedule matchingController = _configs.FirstOrDefault(c => c.Name().Equals(config.Name()));

            // A matching name with the same runtime type keeps the existing object and only passes
            // it the new Config; a matching name with a different type replaces the object.
            if (matchingController == null)
                _configs.Add(config);
            else if (config.GetType().Equals(matchingController.GetType()))
                matchingController.SetConfig(config.Config);
            else
            {
                _configs.Remove(matchingController);
                _configs.Add(config);
            }
        }

        // An empty result is only logged; the method returns true in every case.
        if (_configs.Count == 0)
            Logging.WriteError("Kein Konfigurationsblock für die ERP-Anbindung gefunden! Bitte prüfen Sie die Konfiguration!");

        return true;
    }
}
