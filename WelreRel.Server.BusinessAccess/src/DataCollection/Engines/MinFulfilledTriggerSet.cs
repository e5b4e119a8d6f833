/*
 * Pairs a data source value with the boolean result of evaluating it.
 */
using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.DataCollection.Engines
{
	public struct MinFulfilledTriggerSet
	{
		public DataSourceValue Value;
		public bool EvaluationResult;
	}
}
