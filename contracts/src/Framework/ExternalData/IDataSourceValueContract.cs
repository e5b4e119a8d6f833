/*
 * Declares the WCF contract for individual data source values: list, fetch, save and delete them,
 * or get the last collected value of one data source, with a flag that controls whether invalid
 * values are skipped.
 */
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.ExternalData
{
    /// <summary>
    /// Data source values.
    /// </summary>
    [ServiceContract]
    public interface IDataSourceValueContract
    {
        [OperationContract]
        DataSourceValue[] GetDataSourceValues();

        [OperationContract]
        int SaveDataSourceValue(DataSourceValue d);

        [OperationContract]
        bool DeleteDataSourceValueById(int id);

        [OperationContract]
        DataSourceValue GetDataSourceValueById(int id);

        [OperationContract]
        DataSourceValue GetDataSourceValueLastCollectedByDataSourceId(int dataSourceId, bool skipInvalidValues);
    }
}
