/*
 * Log categories and operation names for data collection, with every category prefixed
 * "BusinessAccessDataCollection - ", plus one row index constant.
 */
namespace WelreRel.Server.BusinessAccess.DataCollection
{
	public static class Constants
	{
		// LOG_CATEGORY

		public const string LOG_CATEGORY__DATA_COLLECTION__COLLECTION = "BusinessAccessDataCollection - Collection";
		public const string LOG_CATEGORY__DATA_COLLECTION__RULE_EVALUATION = "BusinessAccessDataCollection - RuleEvaluation";
		public const string LOG_CATEGORY__DATA_COLLECTION__VALUE_EVALUATION = "BusinessAccessDataCollection - ValueEvaluation";
		public const string LOG_CATEGORY__DATA_COLLECTION__REINIT_COUNTER = "BusinessAccessDataCollection - ReinitCounter";
		public const string LOG_CATEGORY__DATA_COLLECTION__FILE_SYSTEM_WATCHER = "BusinessAccessDataCollection - FileSystemWatcher";

		public const string LOG_OPERATION__COLLECTION_FAILED = "CollectionFailed";
		public const string LOG_OPERATION__COLLECTION_INITIATED = "CollectionInitiated";
		public const string LOG_OPERATION__COLLECTION_COMPLETE = "CollectionComplete";

		public const string LOG_OPERATION__LATEST_DATA_SOURCE_VALUE_EXPIRED = "LatestDataSourceValueExpired";

		/// <summary>
		/// A row index named for collecting the last row; compare against this constant rather than
		/// the literal 99999.
		/// </summary>
		public const int DEFINITION__COLLECT_LAST_ROW_IDX = 99999;
	}
}
