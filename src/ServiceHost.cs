/*
 * Hosts an import reader as a Windows service. The constructor creates the reader from the
 * supplied factory and derives the service capability flags from it. OnStart opens the reader and
 * OnStop closes it, each on a background task, and while those tasks run the host keeps asking the
 * service control manager for extra time. Any failure is written to the event log and ends the
 * process with exit code 1.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading.Tasks;
using MelnoTec.Common;

public sealed class ServiceHost : ServiceBase
{
    public ServiceHost(ReaderFactory readerFactory)
    {
        var serviceName = ServiceNameAttribute.GetServiceNameAttribute().ServiceName;
        this.ServiceLabel = serviceName;
        ServiceName = serviceName;
        try
        {
            this.reader = readerFactory.Invoke();
        }
        catch (Exception ex)
        { ex = ex.Unwrap();
            // Writing to the event log can fail too; such a failure is ignored so the error is
            // still passed to Logging before the exit.
            try
            {
                EventLog.WriteEntry("Could not initialize the service. Reason: " + ex.Message + Environment.NewLine + Logging.FormatException(ex), EventLogEntryType.Error);
            }
            catch { }
            Logging.WriteError("Could not initialize the service. Reason: " + ex.Message, ex);
            Environment.Exit(1);
        }
        // These flags are set only after the reader exists, because a failed factory call has
        // already ended the process above.
        this.CanHandlePowerEvent = this.reader.IsEmpty();
        this.CanHandleSessionChangeEvent = this.reader.HasNext();
        this.CanPauseAndContinue = this.reader.CanRead();
        this.CanShutdown = this.reader.IsOpen();
        this.CanStop = this.reader.IsFinished();
    }

    protected override void Dispose(bool disposing)
    {
        if (this.reader != null)
        {
            this.reader.Dispose();
            this.reader = null!;
        }
        base.Dispose(disposing);
    }

    protected override void OnStart(string[] args)
    {
        base.OnStart(args);
        try
        {
            // Without a service handle, as when started through DebugStart, no extra time is
            // requested and the loop simply waits.
            var hasHandle = base.ServiceHandle != IntPtr.Zero;
            var task = Task.Run(() => reader.Open());
            while (!task.IsCompleted)
            {
                // After each 10-second wait without completion, 15 more seconds are requested,
                // keeping the request ahead of the next wait.
                if (!task.Wait(10000) && hasHandle)
                    RequestAdditionalTime(15000);
            }
        }
        catch (Exception ex)
        { ex = ex.Unwrap();
            try
            {
                EventLog.WriteEntry("Could not start the service. Reason: " + ex.Message + Environment.NewLine + Logging.FormatException(ex), EventLogEntryType.Error);
            }
            catch { }
            // An error from Open reaches this catch through the task wait, and the service stops
            // starting by ending the process.
            Environment.Exit(1);
        }
    }

    protected override void OnStop()
    {
        base.OnStop();
        try
        {
            var hasHandle = base.ServiceHandle != IntPtr.Zero;
            // Closing runs on a separate task so the same wait-and-request-time loop as OnStart
            // can keep the stop from timing out.
            var task = Task.Run(() => StopReader());
            while (!task.IsCompleted)
            {
                if (!task.Wait(10000) && hasHandle)
                    RequestAdditionalTime(15000);
            }
        }
        catch (Exception ex)
        { ex = ex.Unwrap();
            try
            {
                EventLog.WriteEntry("Could not stop the service. Reason: " + ex.Message + Environment.NewLine + Logging.FormatException(ex), EventLogEntryType.Error);
            }
            catch { }
            Environment.Exit(1);
        }
    }

    // Summary:
    //     Starts the service for debug purposes
    public void DebugStart()
    {
        OnStart(new string[0]);
    }

    // Summary:
    //     Stops the service for debug purposes
    public void DebugStop()
    {
        OnStop();
    }

    private void StopReader()
    {
        reader.Close();
    }

    // Externally accessible interface:
    public string ServiceLabel = null!;
    IImportReader reader = null!;
}
