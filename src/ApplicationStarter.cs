/*
 * Chooses how the process runs from command-line switches: show help, call the service installer
 * or uninstaller, run the service host in the foreground until told to stop, or hand the host to
 * the service control manager. The checks run in a fixed order and the first match wins, so a help
 * switch beats install, and install beats uninstall. The foreground path keeps any waiting between
 * DebugStart and DebugStop inside one using block, so the host is disposed after it stops.
 */
using System;
using System.ServiceProcess;
using System.Threading;

using MelnoTec.Common;

public static class ApplicationStarter
{
    public static void Run(ReaderFactory factory, ApplicationStarter.HelpHandler help, ApplicationStarter.FallbackHandler fallback)
    {
        // Any one of the listed switches triggers this action.
        if (Singleton<CommandLine, CommandLine>.Instance.ParamSpecified(ResourceText.GetString(1072000123))
            || Singleton<CommandLine, CommandLine>.Instance.ParamSpecified(ResourceText.GetString(1072000115))
            || Singleton<CommandLine, CommandLine>.Instance.ParamSpecified(ResourceText.GetString(1072000139)))
        {
            help();
            return;
        }

        if (Singleton<CommandLine, CommandLine>.Instance.ParamSpecified(ResourceText.GetString(1071972443))
            || Singleton<CommandLine, CommandLine>.Instance.ParamSpecified(ResourceText.GetString(1071972461)))
        {
            WindowsServiceInstaller.InstallService();
            return;
        }

        if (Singleton<CommandLine, CommandLine>.Instance.ParamSpecified(ResourceText.GetString(1072000158))
            || Singleton<CommandLine, CommandLine>.Instance.ParamSpecified(ResourceText.GetString(1072000174)))
        {
            WindowsServiceInstaller.UninstallService();
            return;
        }

        if (Singleton<CommandLine, CommandLine>.Instance.ParamSpecified(ResourceText.GetString(1072000166))
            || Singleton<CommandLine, CommandLine>.Instance.ParamSpecified(ResourceText.GetString(1072000190)))
        {
            // Dienst im Vordergrund ausführen
            using (ServiceHost host = new ServiceHost(factory))
            {
                host.DebugStart();
                // When this switch carries a value, the value names an event that other processes
                // can open, and the host keeps running until one of them signals it.
                if (Singleton<CommandLine, CommandLine>.Instance.ValueSpecified(ResourceText.GetString(1072000180)))
                {
                    // Warten, bis das benannte Ereignis gesetzt wird
                    EventWaitHandle waitHandle = null;
                    try
                    {
                        waitHandle = EventWaitHandle.OpenExisting(Singleton<CommandLine, CommandLine>.Instance[ResourceText.GetString(1072000180)]);
                    }
                    catch (WaitHandleCannotBeOpenedException)
                    {
                        // No event of that name exists yet, so it is created unsignaled and
                        // auto-reset, and a process that opens it later can set it.
                        waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, Singleton<CommandLine, CommandLine>.Instance[ResourceText.GetString(1072000180)]);
                    }
                    waitHandle.WaitOne();
                }
                else if (fallback != null)
                {
                    fallback();
                }
                else
                {
                    Console.WriteLine(ResourceText.GetString(1072000196));
                    Console.ReadLine();
                }
                host.DebugStop();
            }
        }
        else
        {
            Console.WriteLine(ResourceText.GetString(1072000253));
            // ServiceBase.Run blocks while the service control manager starts and stops the host.
            ServiceBase.Run(new ServiceHost(factory));
        }
    }

    public delegate void FallbackHandler();
    public delegate void HelpHandler();
}
