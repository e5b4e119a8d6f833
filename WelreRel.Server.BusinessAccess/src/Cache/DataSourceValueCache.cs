/*
 * Keeps, per data source ID, a capped in-memory set of data source values that is filled lazily
 * from the value repository. The first Add, Get or query call made while _initialized is false
 * runs Initialize. That loads every value, groups the values by DataSourceID, sorts each group by
 * Timestamp and keeps at most the newest 200, then gives each remaining data source key from the
 * data source repository an empty cache. After that, adds go straight to the per-source
 * LimitedCache, which is created on demand. Clear() drops everything and forces a reload on next
 * use, while the ID-based Clear removes one source without reloading.
 */
using System;
using WelreRel.Common.Abstract;
using WelreRel.Server.BusinessAccess.Cache.Abstract;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.Cache
{
	public class DataSourceValueCache : IRelationalCache<DataSource, DataSourceValue>
	{
		/// <summary>
		/// Per-source cap passed to each LimitedCache and to LimitToMaxRange; it also sizes the
		/// dictionary (200 / 10 = 20 initial slots) and the flattened result list.
		/// </summary>
		private const int MaximumEntriesInCache = 200;
		private readonly IDictionary<int, ICache<DataSourceValue>> _dataSourceCache;
		private readonly IEntityRepository<DataSourceValue, int> _dataSourceValueRepository;
		private readonly IEntityRepository<DataSource, int> _dataSourceRepository;
		/// <summary>
		/// False until InitializeWith finishes; Clear() resets it so the next access reloads from
		/// the repository.
		/// </summary>
		private bool _initialized;

		public DataSourceValueCache(IEntityRepository<DataSource, int> dataSourceRepository, IEntityRepository<DataSourceValue, int> dataSourceValueRepository)
		{
			_dataSourceCache = new Dictionary<int, ICache<DataSourceValue>>(MaximumEntriesInCache / 10);
			_dataSourceValueRepository = dataSourceValueRepository;
			_dataSourceRepository = dataSourceRepository;
		}

		public void Clear()
		{
			_dataSourceCache.Clear();
			_initialized = false;
		}

		public void Clear(DataSource dataSource)
		{
			if (dataSource == null) throw new ArgumentNullException("dataSource");

			Clear(dataSource.ID);
		}

		/// <summary>
		/// Removes one source but leaves _initialized true, so Get returns an empty array for that
		/// ID until a later Add or AddRange creates a fresh cache for it; no reload happens.
		/// </summary>
		public void Clear(int dataSourceId)
		{
			if (_dataSourceCache.ContainsKey(dataSourceId))
				_dataSourceCache.Remove(dataSourceId);
		}

		public void Add(DataSource dataSource, DataSourceValue dataSourceValue)
		{
			if (dataSource == null) throw new ArgumentNullException("dataSource");
			if (dataSourceValue == null) throw new ArgumentNullException("dataSourceValue");

			if (!_initialized)
			{
				Initialize();
			}
			else
			{
				if (_dataSourceCache.ContainsKey(dataSource.ID))
				{
					_dataSourceCache[dataSource.ID].Add(dataSourceValue);
				}
				else
				{
					// The first value for an ID not yet in the dictionary gets a new capped cache
					// holding just that value.
					_dataSourceCache.Add(dataSource.ID, CreateCacheCollection(dataSource, new[] { dataSourceValue }));
				}
			}
		}

		public void Add(int dataSourceId, DataSourceValue dataSourceValue)
		{
			if (dataSourceValue == null) throw new ArgumentNullException("dataSourceValue");

			if (!_initialized)
			{
				Initialize();
			}
			else
			{
				if (_dataSourceCache.ContainsKey(dataSourceId))
				{
					_dataSourceCache[dataSourceId].Add(dataSourceValue);
				}
				else
				{
					// Only the ID is known here, so a lightweight DataSource is built from it
					// alone for CreateCacheCollection.
					_dataSourceCache.Add(dataSourceId, CreateCacheCollection(new DataSource { ID = dataSourceId, IsLightweight = true }, new[] { dataSourceValue }));
				}
			}
		}

		public void AddRange(DataSource dataSource, ICollection<DataSourceValue> dataSourceValues)
		{
			if (dataSource == null) throw new ArgumentNullException("dataSource");
			if (dataSourceValues == null) throw new ArgumentNullException("dataSourceValues");
			// Validation runs before initialization, so a mismatched value throws without loading
			// anything; an empty collection passes the check.
			if (dataSourceValues.Any(entry => entry.DataSourceID != dataSource.ID)) throw new InvalidOperationException("Collection of data source values contain at least one value belonging to another data source than expected.");

			if (!_initialized)
			{
				Initialize();
			}
			else
			{
				// Values are sorted and trimmed before they reach the per-source cache, so the
				// cache receives them oldest first.
				var valuesToStore = LimitToMaxRange(dataSourceValues);

				if (_dataSourceCache.ContainsKey(dataSource.ID))
				{
					_dataSourceCache[dataSource.ID].AddRange(valuesToStore);
				}
				else
				{
					_dataSourceCache.Add(dataSource.ID, CreateCacheCollection(dataSource, valuesToStore));
				}
			}
		}

		public void AddRange(int dataSourceId, ICollection<DataSourceValue> dataSourceValues)
		{
			if (dataSourceValues == null) throw new ArgumentNullException("dataSourceValues");
			if (dataSourceValues.Any(entry => entry.DataSourceID != dataSourceId)) throw new InvalidOperationException("Collection of data source values contain at least one value belonging to another data source than expected.");

			if (!_initialized)
			{
				Initialize();
			}
			else
			{
				var valuesToStore = LimitToMaxRange(dataSourceValues);

				if (_dataSourceCache.ContainsKey(dataSourceId))
				{
					_dataSourceCache[dataSourceId].AddRange(valuesToStore);
				}
				else
				{
					_dataSourceCache.Add(dataSourceId, CreateCacheCollection(new DataSource { ID = dataSourceId, IsLightweight = true }, valuesToStore));
				}
			}
		}

		public ICollection<DataSourceValue> GetByParent(DataSource dataSource)
		{
			if (dataSource == null) throw new ArgumentNullException("dataSource");

			return Get(dataSource.ID);
		}

		public ICollection<DataSourceValue> Get(int dataSourceId)
		{
			if (!_initialized) Initialize();

			// Unknown IDs yield a new empty array rather than null, so callers can enumerate the
			// result without a null check.
			if (_dataSourceCache.ContainsKey(dataSourceId)) return _dataSourceCache[dataSourceId].Get();
			else return new DataSourceValue[] { };
		}

		public IDictionary<DataSource, ICollection<DataSourceValue>> GetAll()
		{
			if (!_initialized) Initialize();

			// Keys are fresh lightweight DataSource objects holding only the ID, not the entities
			// from the repository.
			return _dataSourceCache.ToDictionary(e => new DataSource { ID = e.Key, IsLightweight = true }, e => e.Value.Get());
		}

		private ICache<DataSourceValue> CreateCacheCollection(DataSource parentEntity, ICollection<DataSourceValue> dataSourceValues)
		{
			var cache = new LimitedCache<DataSourceValue>(MaximumEntriesInCache);
			cache.AddRange(dataSourceValues);
			return cache;
		}

		public DataSourceValue GetById(int id)
		{
			if (!_initialized) Initialize();

			// Scans each source's cache in dictionary order and returns the first value whose ID
			// matches, or null if none does; the cost grows with the total number of cached
			// values.
			return
				_dataSourceCache.Keys.Select(key => _dataSourceCache[key])
					.Where(valuesByKey => valuesByKey != null)
					.Select(valuesByKey => valuesByKey.Get().FirstOrDefault(entry => entry.ID == id))
					.FirstOrDefault(found => found != null);
		}

		public IEnumerable<DataSourceValue> GetAllFlattened()
		{
			if (!_initialized) Initialize();

			// Capacity assumes every source is full: for example, 3 sources reserve 600 slots.
			var result = new List<DataSourceValue>(_dataSourceCache.Keys.Count * MaximumEntriesInCache);
			foreach (var key in _dataSourceCache.Keys.Where(key => _dataSourceCache[key] != null))
			{
				result.AddRange(_dataSourceCache[key].Get());
			}

			// Values from all sources are merged and ordered by Timestamp, oldest first; OrderBy
			// is stable, so ties keep source order, and the sort runs when the result is
			// enumerated.
			return result.OrderBy(e => e.Timestamp);
		}

		public IEnumerable<DataSourceValue> GetAllFlattenedWithTimestampLaterThan(DateTime timestamp)
		{
			// The comparison is strict, so a value stamped exactly at timestamp is excluded.
			return GetAllFlattened().Where(entry => entry.Timestamp > timestamp);
		}

		public bool IsGuaranteedToContainValueForPeriod(int dataSourceId, DateTime fromDate, DateTime toDate)
		{
			if (!_initialized) Initialize();
			if (!_dataSourceCache.ContainsKey(dataSourceId)) return false;

			var cacheForDataSource = _dataSourceCache[dataSourceId];
			if (cacheForDataSource == null) return false;

			// True only when some cached value predates fromDate; for example, cached stamps 10:00
			// and 11:00 give true for fromDate 10:30 and false for 09:00. A source with no cached
			// values gives false.
			var cacheContainsValuesOlderThanRequestDate = cacheForDataSource.Get().Any(entry => entry.Timestamp < fromDate);

			return cacheContainsValuesOlderThanRequestDate;
		}

		public void InitializeWith(ICollection<DataSourceValue> dataSourceValues)
		{
			if (dataSourceValues == null) throw new ArgumentNullException("dataSourceValues");

			// Keys are read before the dictionary is cleared, so a failure here keeps the old
			// contents; _initialized is set only at the end, so a failure during the first load
			// leaves it false and the next access retries.
			var allDataSources = _dataSourceRepository.GetAllKeys();
			_dataSourceCache.Clear();

			// The query is deferred and runs in the foreach below; each group re-filters the full
			// input by its key and trims it to the newest 200.
			var groupedByDataSourceId =
				from value in dataSourceValues
				group value by value.DataSourceID into dsi
				select new GroupedEntry
				{
					DataSourceId = dsi.Key,
					Values = LimitToMaxRange(dataSourceValues.Where(entry => entry.DataSourceID == dsi.Key).ToList())
				};

			foreach (var dvi in groupedByDataSourceId)
			{
				if (_dataSourceCache.ContainsKey(dvi.DataSourceId))
				{
					_dataSourceCache[dvi.DataSourceId].AddRange(dataSourceValues);
				}
				else
				{
					_dataSourceCache.Add(dvi.DataSourceId, CreateCacheCollection(new DataSource { ID = dvi.DataSourceId, IsLightweight = true }, dvi.Values));
				}
				// Removing the IDs that got values leaves only sources with none, which the next
				// loop gives empty caches; without this, Add there would throw on a duplicate key.
				allDataSources.Remove(dvi.DataSourceId);
			}

			foreach (var dsi in allDataSources)
			{
				_dataSourceCache.Add(dsi, CreateCacheCollection(new DataSource { ID = dsi, IsLightweight = true }, new Collection<DataSourceValue>()));
			}

			_initialized = true;
		}

		private void Initialize()
		{
			var dataSourceValues = _dataSourceValueRepository.GetAll();
			InitializeWith(dataSourceValues);
		}

		private ICollection<DataSourceValue> LimitToMaxRange(ICollection<DataSourceValue> values)
		{
			if (values == null) throw new ArgumentNullException("values");

			// Lists under the cap come back sorted by Timestamp. Lists at or over the cap are also
			// sorted by Timestamp, and only the newest 200 are kept. For example, 250 values skip the
			// oldest 50 and keep the newest 200.
			return values.Count < MaximumEntriesInCache ?
				values.OrderBy(e => e.Timestamp).ToList() :
				values.OrderBy(e => e.Timestamp).Skip(values.Count - MaximumEntriesInCache).ToList();
		}

		/// <summary>
		/// Carries one group's ID and trimmed values from the grouping query to the loop that
		/// builds the caches.
		/// </summary>
		private struct GroupedEntry
		{
			public int DataSourceId;
			public ICollection<DataSourceValue> Values;
		}
	}
}
