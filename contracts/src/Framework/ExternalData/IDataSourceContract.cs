/*
 * Declares the WCF contract for managing data sources, reading their stored values and fetching a
 * template DataSource for a type name. Type names are plain strings, both in the list that
 * GetDataSourceTypeNames returns and in the argument of GetDataSourceTemplateByTypeName.
 */
using System;
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.ExternalData
{
    /// <summary>
    /// Data sources and the values collected from them.
    /// </summary>
    [ServiceContract]
    public interface IDataSourceContract
    {
        /// <summary>
        /// The includeLastValueData flag appears on each of the three DataSource reads, so the
        /// caller chooses on every call whether that data is included.
        /// </summary>
        [OperationContract]
        DataSource[] GetDataSources(bool includeLastValueData);

        [OperationContract]
        int SaveDataSource(DataSource d);

        [OperationContract]
        bool DeleteDataSourceById(int id);

        /// <summary>
        /// These variants need names of their own because WCF rejects two operations with the same
        /// name in one contract.
        /// </summary>
        [OperationContract]
        bool DeleteDataSourceByIdWithOptions(int dataSourceId, DeletionOption option);

        [OperationContract]
        bool DeleteDataSourcesByIdWithOptions(int[] dataSourceIds, DeletionOption option);

        [OperationContract]
        DataSource GetDataSourceById(int id, bool includeLastValueData);

        [OperationContract]
        DataSource GetDataSourceByName(string name, bool includeLastValueData);

        /// <summary>
        /// Values can be requested either by a date range here or by a maximum count in the next
        /// operation.
        /// </summary>
        [OperationContract]
        DataSourceValue[] GetDataSourceValuesByDataSourceIdAndPeriod(int dataSourceId, DateTime fromDate, DateTime toDate);

        [OperationContract]
        DataSourceValue[] GetDataSourceValuesByDataSourceId(int id, int maxNumberOfValues);

        [OperationContract]
        DataSource GetDataSourceTemplateByTypeName(string typeName);

        [OperationContract]
        string[] GetDataSourceTypeNames();
    }
}
