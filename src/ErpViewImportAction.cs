/*
 * Import task bound to one table name and one import-configuration name, both read from settings
 * in the constructor. For each document entry, CreateImporterForFileImportSub checks that the file
 * exists and can be opened through the job's file lock. It then looks up the matching view action
 * and file-import configuration through the shared connection manager, parses the file into fields
 * and rows, and outputs either an ImportItem or an ErrorResult. PrepareContext connects first and
 * hands back a DataImportJob, which later sends those ImportItems to the ERP.
 */
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.ERP.Connection;
using MelnoTec.ERP.Util;
using MelnoTec.ERP.Util.DataImport;
using System;
using System.Linq;


internal sealed class ErpViewImportAction : ErpTaskBase
{
    /// <summary>
    /// Table name taken from the setting read first in the constructor. The check functions compare
    /// it against view action names and table names.
    /// </summary>
    private string _selectedTable;
    private string _selectedConfigName;

    public ErpViewImportAction(string serviceName, IConfig config) : base(serviceName, config,
        Resources.RES_SRV_IMPORT)
    {
        var actionName = config.GetStringSetting(Resources.SETTING_IMPORT_WATCH_DIR);
        // A blank or missing setting aborts construction, so every instance has a non-blank table
        // name. The configuration name is stored unchecked and may be null.
        if (string.IsNullOrWhiteSpace(actionName))
        {
            throw new Exception(Resources.RES_EXC_NLOC_SETTING);
        }

        SetActionName(actionName);
        SetActionParameter(config.GetStringSetting(DmsWatcherConstSetting.SELECTED_CONFIG_NAME));
    }

    /// <summary>
    /// Returns a ServiceInitializer named after the filter setting, or null when its Configure call
    /// rejects the configuration or variables.
    /// </summary>
    protected override IImportJob CreateVars(EvaluationVars evalVars)
    {
        var result = new ServiceInitializer();
        result.SetAppName(Config.GetStringSetting(Resources.SETTING_IMPORT_FILTER));

        if (!result.Configure(Config, evalVars))
        {
            return null;
        }

        return result;
    }

    protected string GetActionName()
    {
        return _selectedTable;
    }

    private void SetActionName(string value)
    {
        _selectedTable = value;
    }

    protected string GetActionParameter()
    {
        return _selectedConfigName;
    }

    private void SetActionParameter(string value)
    {
        _selectedConfigName = value;
    }

    /// <summary>
    /// Returns the first view action that passes CheckAction. It returns null when the manager
    /// supplies no list or nothing matches.
    /// </summary>
    public ERPViewAction FindViewAction()
    {
        var actions = Singleton<ConnectionManager, ConnectionManager>.Instance.GetViewActions();
        if (actions == null)
        {
            return null;
        }

        return actions.FirstOrDefault(CheckAction);
    }

    public ERPFileImportConfig FindFileImportConfig()
    {
        // Three-level lookup: find the table whose name equals the action name, then its config
        // list, then the config whose Name equals the action parameter. A null at any level ends
        // the lookup with null.
        var tablesWithImportConfig = Singleton<ConnectionManager, ConnectionManager>.Instance.GetImportConfiguration();
        if (tablesWithImportConfig == null)
        {
            return null;
        }

        var tableWithConfig = tablesWithImportConfig.FirstOrDefault(CheckTableWithConfig);
        if (tableWithConfig == null)
        {
            return null;
        }

        var importConfigs = tableWithConfig.ImportConfig;
        if (importConfigs == null)
        {
            return null;
        }

        return importConfigs.FirstOrDefault(CheckImportConfig);
    }

    public override (int, IFilterPipeline) PrepareContext(IImportJob job, EvaluationVars evalVars)
    {
        var result = Connect();

        // A non-zero connect code is passed straight back with no pipeline.
        if (result != 0)
        {
            return (result, null);
        }

        var pipeline = new DataImportJob();
        // DataImportJob.IsApplicable always returns true, so with this pipeline the result is 0.
        if (!pipeline.IsApplicable(Config, evalVars))
        {
            return (4, pipeline);
        }

        return (0, pipeline);
    }

    private bool GetData(IImportJob job, ERPFileImportConfig config, string file,
        out DataImportField[] dataImportFields, out string[][] data)
    {
        // The importer is chosen by the configuration's Type and disposed after use. The file
        // stream is closed before the error is checked.
        using (var importer = DataImporterFactory.GetImporterForType(config.Type, config.Config))
        {
            var error = string.Empty;
            using (var stream = job.GetFileLock().OpenFile(file))
            {
                importer.SetStream(stream, false);
                importer.GetData(null, out data, out dataImportFields, out error);
            }

            // Any non-empty error text from the importer makes the method log it and return false,
            // even if data was produced.
            if (!string.IsNullOrEmpty(error))
            {
                Logging.WriteError(error);
                return false;
            }

            return true;
        }
    }

    public override void CreateImporterForFileImportSub(IDocumentHandleProvider source, out ImportItem2 record, out IFailureInfo errorRecord)
    {
        record = null;
        errorRecord = null;

        ExpressionEntry myInfo = source as ExpressionEntry;
        // For a source that is not an ExpressionEntry, both outputs stay null, so the caller gets
        // neither a record nor an error.
        if (myInfo == null)
        {
            return;
        }

        Logging.WriteInfo(Resources.MSG_PROCESSING, myInfo.GetLabel());

        if (System.IO.File.Exists(myInfo.GetLabel()))
        {
            try
            {
                // Opening and immediately closing the file through the lock checks it is free
                // before any lookup. A FileLockedException here becomes status 7 in the catch
                // below.
                using (myInfo.GetContext().GetFileLock().OpenFile(myInfo.GetLabel()))
                {
                }

                ERPFileImportConfig importConfig = FindFileImportConfig();
                ERPViewAction action = FindViewAction();

                // The exception thrown here is caught below and reported as status 3 naming both
                // the table and the configuration.
                if (importConfig == null || action == null)
                {
                    throw new Exception(
                        string.Format(
                            Resources.EXC_NO_DEV_CFG_TABLE_ACTION, GetActionName(), GetActionParameter()));
                }

                if (GetData(myInfo.GetContext(), importConfig,
                        myInfo.GetLabel(), out DataImportField[] dataImportFields, out string[][] data))
                {
                    ImportItem impRecord = new ImportItem();
                    impRecord.SetSource(myInfo.GetHandle());
                    impRecord.SetConfig(importConfig);
                    impRecord.SetFields(dataImportFields);
                    impRecord.SetRows(data);
                    // The view action's DialogRef becomes the item's index, which DataImportJob
                    // passes to ImportData.
                    impRecord.SetIndex(action.DialogRef);

                    record = impRecord;
                }
                else
                {
                    // Parsing failed without throwing, so status 3 is reported with only the file
                    // name and no exception text.
                    ErrorResult adminException = new ErrorResult();
                    adminException.SetMessageKey(myInfo.GetHandle());
                    adminException.SetStatus(3);
                    adminException.SetMessage(string.Format(Resources.EXC_GETTING_DATA, myInfo.GetLabel()));
                    adminException.SetKind(ResultKind.ErrorMessage);
                    errorRecord = adminException;
                }
            }
            catch (Exception ex)
            {
                ErrorResult adminException = new ErrorResult();
                adminException.SetMessageKey(myInfo.GetHandle());
                // Status 7 marks a locked file and 3 any other failure. The exception is attached
                // for the caller.
                adminException.SetStatus(ex is FileLockedException ? 7 : 3);
                adminException.SetMessage(string.Format(Resources.EXC_PROCESSING_DATA, myInfo.GetLabel(), ex.Unwrap().Message));
                adminException.SetKind(ResultKind.ErrorMessage);
                adminException.SetError(ex);
                errorRecord = adminException;
            }
        }
        else
        {
            // The label is treated as a file path; a missing file gives status 3.
            ErrorResult adminException = new ErrorResult();
            adminException.SetMessageKey(myInfo.GetHandle());
            adminException.SetStatus(3);
            adminException.SetMessage(string.Format(Resources.MSG_NO_FILE, myInfo.GetLabel()));
            adminException.SetKind(ResultKind.ErrorMessage);
            errorRecord = adminException;
        }
    }

    #region CheckFunctions

    private bool CheckAction(ERPViewAction erpViewAction)
    {
        // All three must hold. String.Equals is ordinal and case-sensitive, and two nulls compare
        // equal, so a null configuration name matches an action with a null parameter.
        return (erpViewAction.ActionType == ERPActionType.ImportData &&
                String.Equals(erpViewAction.ActionName, GetActionName()) &&
                String.Equals(erpViewAction.ActionParameter, GetActionParameter()));
    }

    private bool CheckTableWithConfig(TableWithImportConfig tableWithConfig)
    {
        // String == is also an ordinal, case-sensitive comparison.
        return (tableWithConfig.Table == GetActionName());
    }

    private bool CheckImportConfig(ERPFileImportConfig importConfig)
    {
        return (importConfig.Name == GetActionParameter());
    }

    #endregion
}
