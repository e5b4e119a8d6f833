/*
 * Bundles a data source value, the side of the limit it falls on, the evaluation result, and a
 * boundary value.
 */
using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.DataCollection.Engines
{
	public struct HysteresisTriggerSet
	{
		public DataSourceValue Value;
		public LimitType Limit;
		public bool EvaluationResult;
		public DataSourceValue BoundaryValue;
	}
}
