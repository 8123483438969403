/*
 * Adapts a mail receiver to the import job interface. Initialize builds the receiver from
 * configuration, runs it and reads the throttle interval. Every other member except GetFileLock
 * delegates to that receiver, so Initialize must succeed first. CollectItems streams the received
 * messages and copies the caller's variables onto each one before yielding it.
 */
using System;
using System.Collections.Generic;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.ERP.Util;

internal sealed class CredRuleProvider : IImportJob
{
    private int throttleInterval;
    private MailSenderBase receiver = null!;

    public CredRuleProvider()
    {
    }

    public IFileLock GetFileLock() => 
        new DummyFileLock();

    public void Execute()
    {
        receiver.Execute();
    }

    public IEnumerable<IDocumentHandleProvider> CollectItems(EvaluationVars vars)
    {
        // This is lazy: messages are fetched only as the caller enumerates, using the throttle
        // interval read in ReadSettings (500 when unset).
        foreach (MailContext item in receiver.ReceiveMessages(throttleInterval))
        {
            foreach (KeyValuePair<string, object> keyValuePair in vars)
            {
                HelperExtensions.SetVar(item.GetEvaluationVars(), keyValuePair.Key, keyValuePair.Value);
            }

            yield return item;
        }
    }

    public bool Initialize(IConfig config, EvaluationVars vars)
    {
        try
        {
            receiver = ReceiverFactory.CreateReceiver(config);
            receiver.Run(config, vars);
            ReadSettings(config, vars);
        }
        catch (Exception obj)
        {
            // Any failure while creating, running or configuring the receiver is logged and
            // reported as false instead of being thrown.
            MelnoTec.Common.Logging.WriteError(obj.Message, obj);
            return false;
        }

        return true;
    }

    private void ReadSettings(IConfig config, EvaluationVars vars)
    {
        throttleInterval = config.GetIntSetting("Throttle interval", 500);
    }

    public int HandleFailures(IEnumerable<IFailureInfo> failures) => 
        receiver.ProcessAttachments(failures);
}
