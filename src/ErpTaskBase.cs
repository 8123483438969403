/*
 * Base for import tasks that need an ERP connection. A derived task calls Connect, which reads the
 * connection section from its configuration and stores the connection that the shared
 * ConnectionManager returns for the key given at construction. Wait messages only go to the info
 * log, and progress goes to a shared dummy status object.
 */
using MelnoTec.Common;
using MelnoTec.ERP.Connection;

internal abstract class ErpTaskBase : ImportRunBase
{
    private string connectionKey;

    protected ErpTaskBase(string name, IConfig config, string connectionKey)
        : base(name, config)
    {
        this.connectionKey = connectionKey;
    }

    /// Gets a progress status object.
    public IProgressStatus ProgressStatus
    {
        get
        {
            return Singleton<DummyProgressStatus, DummyProgressStatus>.Instance;
        }
    }


    public ERPConnection ERPConnection { get; private set; }


    /// We've got a new data base acessing object.
    private void SetERPConnection(ERPConnection value)
    {
        ERPConnection = value;
    }

    public void SetWaitMessage(string value)
    {
        Logging.WriteInfo(value);
    }

    public void SetWaitSubMessage(string value)
    {
        Logging.WriteInfo(value);
    }

    /// <summary>
    /// Returns 4 when the connection section is missing or no connection is obtained, and 0
    /// otherwise. ERPConnection is replaced on every call and is left null after a failed lookup.
    /// </summary>
    protected int Connect()
    {
        if (!this.Config.HasSection(ResourceText.GetString(1071987965)))
        {
            Logging.WriteError(ResourceText.GetString(1071986943));
            return 4;
        }


        SetERPConnection(Singleton<ConnectionManager, ConnectionManager>.Instance.GetErpConnection(
            ConnectionManager.GetConnectionSection(Config),
            connectionKey, ConnectionManager.ResolveUser(Config)));

        if (ERPConnection == null) // some error in e.g. connection setting
            return 4;

        return 0;
    }
}
