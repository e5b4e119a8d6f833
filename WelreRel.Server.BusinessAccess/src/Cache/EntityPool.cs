using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Helpers;
using WelreRel.Server.DataAccess;

namespace WelreRel.Server.BusinessAccess.Cache
{
    /// <summary>
    /// Pool for entities that are added here. This class is thread safe.
    /// </summary>
    public sealed class EntityPool
    {
        #region Inner classes

        /// <summary>
        /// Pool for entities that are added here. This class is thread safe.
        /// </summary>
        public class IntegerEntityPool : AbstractEntityPool
        {
            /// <summary>
            /// This method throws an exception for all pointless exceptions on pool operations.
            /// </summary>
            /// <param name="fullTypeName">Type of the full.</param>
            /// <param name="ex">The ex.</param>
            private static void ThrowNewPoolStatusException(String fullTypeName, Exception ex)
            {
                // Builds a listing of every container in the pool (name, full type name and entity
                // count) and always ends by throwing. The caller's exception is kept as the inner
                // exception. fullTypeName is not used in the message.
                var sb = new StringBuilder();
                sb.Append("A pool operation caused an exception. There are currently the following pools in store: \r\n");
                foreach (string str in Pool.Keys)
                {
                    // A key whose value is not an int-keyed container is listed as invalid instead
                    // of failing the listing.
                    var container = Pool[str] as Container<IdentifiableEntity<int>>;
                    if (container == null)
                    {
                        sb.Append(String.Format("Invalid container for key {0}.", str));
                    }
                    else
                    {
                        sb.Append(String.Format("Container for type {0}, {1} with {2} entities in store.\r\n",
                                                container.EntityName, container.EntityTypeName, container.Entities.Count));
                    }
                }
                // Because this always throws, callers never reach their own return after calling
                // it.
                throw new WelreRelEntityPoolException(sb.ToString(), ex);
            }

            /// <summary>
            /// Creates and adds an entity container for a given type to the pool and returns it.
            /// </summary>
            /// <param name="entity">The entity.</param>
            private static Container<IdentifiableEntity<int>> CreateEntityContainer(IdentifiableEntity<int> entity)
            {
                // Containers are keyed by the runtime type's full name. A subclass therefore gets
                // its own container, separate from its base type.
                var fullTypeName = entity.GetType().FullName;
                if (fullTypeName == null)
                {
                    throw new NullReferenceException("Entity had a null type.");
                }
                // create new container
                var nec = new Container<IdentifiableEntity<int>>
                {
                    EntityName = entity.GetType().Name,
                    EntityTypeName = fullTypeName,
                    EntityUpdatedTicks = 0,
                    Entities = new List<IdentifiableEntity<int>>()
                };

                // Every new container starts with marker 0 and an empty list. The fallback below
                // covers an Add that fails because the key already exists: the existing container
                // is returned, so one type never ends up with two containers.
                try
                {
                    Pool.Add(fullTypeName, nec);
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.LogWarning("BusinessAccess - Pooling", String.Format("Failed to create entity container. Error: {0}", LogHelper.BuildExceptionString(ex)));

                    // this is a failsave mechanism against segregation operations
                    // if an addition of a new pool fails because it was already added, we return here - in all other cases the exception gets thrown again
                    if (Pool[fullTypeName] != null)
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Pooling", String.Format("Found in pool at second try."));
                        // The existing container is returned and the freshly built one is dropped.
                        // Any entities or marker already in the existing container are kept.
                        return Pool[fullTypeName] as Container<IdentifiableEntity<int>>;
                    }
                    try
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Pooling", String.Format("Readding to pool"));
                        // This second Add runs only when the lookup found nothing. If it fails
                        // again, the pool listing is thrown and nec is never returned.
                        Pool.Add(fullTypeName, nec);
                    }
                    catch (Exception ex2)
                    {
                        ThrowNewPoolStatusException(fullTypeName, ex2);
                    }
                }
                return nec;
            }

            /// <summary>
            /// Creates the entity container.
            /// </summary>
            /// <param name="t">The t.</param>
            private static Container<IdentifiableEntity<int>> CreateEntityContainer(Type t)
            {
                // Same as the entity overload, but keyed by a Type. This lets an empty container,
                // or a marker, exist before any entity of that type has been added.
                var fullTypeName = t.FullName;
                if (fullTypeName == null)
                {
                    throw new NullReferenceException("Entity had a null type.");
                }

                // create new container
                var nec = new Container<IdentifiableEntity<int>>
                {
                    EntityName = t.Name,
                    EntityTypeName = fullTypeName,
                    EntityUpdatedTicks = 0,
                    Entities = new List<IdentifiableEntity<int>>()
                };

                try
                {
                    Pool.Add(fullTypeName, nec);
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.LogWarning("BusinessAccess - Pooling", String.Format("Failed to create entity container. Error: {0}", LogHelper.BuildExceptionString(ex)));

                    // this is a failsave mechanism against segregation operations
                    // if an addition of a new pool fails because it was already added, we return here - in all other cases the exception gets thrown again
                    if (Pool[fullTypeName] != null)
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Pooling", String.Format("Found in pool at second try."));
                        return Pool[fullTypeName] as Container<IdentifiableEntity<int>>;
                    }
                    try
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Pooling", String.Format("Readding to pool"));
                        Pool.Add(fullTypeName, nec);
                    }
                    catch (Exception ex2)
                    {
                        ThrowNewPoolStatusException(fullTypeName, ex2);
                    }
                }
                return nec;
            }

            /// <summary>
            /// Adds the entity to the pool. The pool containers are created on the fly when an entity of type is added.
            /// </summary>
            /// <param name="entity">Entity of any type. Can not be null.</param>
            /// <param name="checkForExistingId">Entities all have a ID that must be unique inside each type. This stays true
            /// if there entities with the same ID do not overwrite each other inside each container. If false, duplicates are 
            /// not checked for performance reasons.</param>
            public static void AddToPool(IdentifiableEntity<int> entity, Boolean checkForExistingId)
            {
                // Both pools lock the outer class's single SyncLock, so int-keyed and string-keyed
                // operations serialize against each other. C# locks are reentrant, so
                // FreeAndRefillPool can call this method while it already holds the lock.
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                lock (SyncLock)
                {
                    // Zero is accepted; only negative IDs are rejected. The exception is thrown
                    // inside the lock and leaves the pool unchanged.
                    if (entity.ID < 0)
                    {
                        var error =
                            String.Format(
                                "Elements with IDs < 0 can not be added to the entity pool. {0} is an invalid ID for pool to object {1}.",
                                entity.ID, entity.GetType().FullName);
                        LogHelper.Logger.LogFatal("BusinessAccess - Pooling", error);
                        throw new ArgumentException(error);
                    }

                    // if no container can be found in the dictionary, create a new one
                    Container<IdentifiableEntity<int>> ec = GetEntityContainer(entity);
                    
                    // A type with no container gets one created on its first add. The new
                    // container's marker stays 0 until MarkPoolUpdated is called.
                    if (ec == null)
                    {
                        // create container for type
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Initializing entity container for object of type {0}.", entity.GetType().Name));
                        }
                        ec = CreateEntityContainer(entity);
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Entity container for object of type {0} initialized.", entity.GetType().Name));
                        }
                    }

                    // at this point a container must have been initialized
                    if (ec.Entities.Count == 0)
                    {
                        // An empty container cannot hold a duplicate, so the ID search is skipped.
                        ec.Entities.Add(entity);
                    }
                    else
                    {
                        // With checkForExistingId false, two entities with the same ID can sit
                        // side by side, and IsInPool then matches the first one. Pass true
                        // whenever the entity may already be pooled.
                        if (checkForExistingId)
                        {
                            // Only the first entity with a matching ID is removed. The replacement
                            // is appended at the end, so a replaced entity moves to the last
                            // position in the list order.
                            IdentifiableEntity<int> existingEntity = ec.Entities.Find(e => e != null && e.ID == entity.ID);
                            if (existingEntity != null)
                            {
                                Boolean success = ec.Entities.Remove(existingEntity);
                            }
                        }
                        ec.Entities.Add(entity);
                    }
                }
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }

            /// <summary>
            /// Frees current pool of that type and refills it. (This can be used to segregate or make a complete refill.)
            /// </summary>
            /// <param name="entities">The entities.</param>
            /// <exception cref="System.ArgumentException">List of entities can not be null.</exception>
            public static void FreeAndRefillPool(IdentifiableEntity<int>[] entities, Type t)
            {
                // Freeing and refilling happen under one lock hold, so no reader sees the type
                // half-refilled. A new container is created, which resets the type's marker to 0;
                // call MarkPoolUpdated afterwards if the marker must be kept.
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                lock (SyncLock)
                {
                    // A null array throws before anything is freed, so the old contents stay in
                    // place.
                    if (entities == null)
                    {
                        LogHelper.Logger.LogError("BusinessAccess - Pooling", String.Format("List of entities can not be null."));
                        throw new ArgumentException("List of entities can not be null.");
                    }
                    // This removes the whole container, marker included, not just its entities.
                    FreeSinglePool(t);
                    if (entities.Length > 0)
                    {
                        for (int i = 0; i < entities.Length; i++)
                        {
                            // The duplicate check is skipped, so duplicate IDs in the array all
                            // end up stored. Null elements are logged and skipped, and the rest of
                            // the array is still added.
                            if (entities[i] != null)
                                AddToPool(entities[i], false);
                            else
                            {
                                LogHelper.Logger.LogWarning("BusinessAccess - Pooling", String.Format("While adding entity of type {0} a null entity was encountered.", t.FullName));
                            }
                        }
                    }
                    else
                    {
                        // An empty array still leaves an empty container behind. GetAllFromPool
                        // then returns an empty array rather than null, which tells callers the
                        // type is pooled but currently has nothing in it.
                        Container<IdentifiableEntity<int>> ec = GetEntityContainer(t);
                        if(ec == null)
                        {
                            ec = CreateEntityContainer(t);
                        }
                    }
                }
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }

            /// <summary>
            /// Gets the pool of the specific element given.
            /// </summary>
            /// <param name="entity">The entity.</param>
            /// <returns></returns>
            public static Object[] GetAllFromPool(IdentifiableEntity<int> entity)
            {
                // The pool is chosen by the entity's runtime type, not by the static type of the
                // argument.
                return GetAllFromPool(entity.GetType());
            }

            /// <summary>
            /// Returns false when no container exists for the entity's type; it never creates one.
            /// The match is by ID only, not by reference.
            /// </summary>
            public static Boolean IsInPool(IdentifiableEntity<int> entity)
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                try
                {
                    lock (SyncLock)
                    {
                        Container<IdentifiableEntity<int>> container = GetEntityContainer(entity);
                        if (container == null)
                            return false;
                        return container.Entities.FirstOrDefault(e => e != null && e.ID == entity.ID) != null;
                    }
                }
                finally
                {
                    LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
                }
            }

            /// <summary>
            /// Creates the container if it is missing, so a marker can be set before any entity of
            /// the type is pooled. The value is stored as given, with no check that it is larger
            /// than the previous one.
            /// </summary>
            public static void MarkPoolUpdated(IdentifiableEntity<int> entity, Int64 markerValue)
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                lock (SyncLock)
                {
                    Container<IdentifiableEntity<int>> ec = GetEntityContainer(entity);
                    if (ec == null)
                    {
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Initializing entity container for object of type {0}.", entity.GetType().Name));
                        }
                        ec = CreateEntityContainer(entity);
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Entity container for object of type {0} initialized.", entity.GetType().Name));
                        }
                    }
                    ec.EntityUpdatedTicks = markerValue;
                    if (LogHelper.DebugLogging)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Pool for entity {0} marked as updated.", entity.GetType().Name));
                    }
                }
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }

            /// <summary>
            /// Type-based variant of the marker update above, for callers that have no entity
            /// instance.
            /// </summary>
            public static void MarkPoolUpdated(Type t, Int64 markerValue)
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                lock (SyncLock)
                {
                    Container<IdentifiableEntity<int>> ec = GetEntityContainer(t);
                    if (ec == null)
                    {
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Initializing entity container for object of type {0}.", t.Name));
                        }
                        ec = CreateEntityContainer(t);
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Entity container for object of type {0} initialized.", t.Name));
                        }
                    }
                    ec.EntityUpdatedTicks = markerValue;
                    if (LogHelper.DebugLogging)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Pool for entity {0} marked as updated.", t.Name));
                    }
                }
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }

            /// <summary>
            /// Frees a single pool. ONLY USE IF YOU KNOW WHAT YOU ARE DOING!
            /// </summary>
            /// <param name="entity">The entity.</param>
            public static void FreeSinglePool(IdentifiableEntity<int> entity)
            {
                // Removes the whole container, including its marker. A later GetMarker for this
                // type creates a fresh container and returns 0.
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                lock (SyncLock)
                {
                    Container<IdentifiableEntity<int>> ec = GetEntityContainer(entity);
                    if (ec != null)
                        Pool.Remove(ec.EntityTypeName);
                }
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }

            /// <summary>
            /// Frees a single pool. ONLY USE IF YOU KNOW WHAT YOU ARE DOING!
            /// </summary>
            /// <param name="t"></param>
            private static void FreeSinglePool(Type t)
            {
                // Takes no lock itself. Its only caller, FreeAndRefillPool, already holds
                // SyncLock.
                Container<IdentifiableEntity<int>> ec = GetEntityContainer(t);
                if (ec != null)
                    Pool.Remove(ec.EntityTypeName);
            }

            public static Int64 GetMarker(IdentifiableEntity<int> entity)
            {
                return GetMarker(entity.GetType());
            }
            /// <summary>
            /// For an unknown type this creates an empty container and returns 0, so a 0 marker
            /// means the type has never been marked since it was last freed or created. After this
            /// call, GetAllFromPool for the type returns an empty array instead of null.
            /// </summary>
            public static Int64 GetMarker(Type t)
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                try
                {
                    lock (SyncLock)
                    {
                        Container<IdentifiableEntity<int>> ec = GetEntityContainer(t);
                        if (ec == null)
                        {
                            ec = CreateEntityContainer(t);
                        }

                        return ec.EntityUpdatedTicks;
                    }
                }
                finally
                {
                    LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
                }
            }
            
            /// <summary>
            /// Gets all entities of the specified type that are currently in the pool.
            /// </summary>
            /// <param name="t">Type to return pool for.</param>
            /// <returns>
            /// All entities of the specified type that are currently in the pool or null if no container for this 
            /// type was found.
            /// </returns>
            public static Object[] GetAllFromPool(Type t)
            {
                // Returns null when no container exists and an empty array when the container is
                // empty; callers must handle both. The array is a snapshot copy of the list, but
                // its elements are the same entity objects that stay in the pool.
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                try
                {
                    lock (SyncLock)
                    {
                        Container<IdentifiableEntity<int>> ec = GetEntityContainer(t);
                        if (ec == null)
                            return null;
                        return ec.Entities.ToArray();
                    }
                }
                finally
                {
                    LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
                }
            }


            /// <summary>
            /// Gets the entity container.
            /// </summary>
            /// <param name="entity">The entity.</param>
            /// <returns></returns>
            private static Container<IdentifiableEntity<int>> GetEntityContainer(Object entity)
            {
                // Looks up by the runtime type, so passing a Type object here would look up
                // System.RuntimeType instead of the entity's type; use the Type overload for that.
                // A null result is treated as "no container".
                var fullTypeName = entity.GetType().FullName;
                if (fullTypeName == null)
                {
                    throw new NullReferenceException("Entity had a null type.");
                }

                return Pool[fullTypeName] as Container<IdentifiableEntity<int>>;
            }

            /// <summary>
            /// Gets an entity container.
            /// </summary>
            /// <param name="t">Type of the entities.</param>
            /// <returns>Container containing all entities of the given type.</returns>
            protected static Container<IdentifiableEntity<int>> GetEntityContainer(Type t)
            {
                // A null FullName occurs for some types, for example generic parameters. That case
                // is turned into an exception instead of a null key.
                var fullTypeName = t.FullName;
                if (fullTypeName == null)
                {
                    throw new NullReferenceException("Entity had a null type.");
                }

                return Pool[fullTypeName] as Container<IdentifiableEntity<int>>;
            }
            
        }

        /// <summary>
        /// Mirrors IntegerEntityPool for entities keyed by string IDs. Validation and the container
        /// type differ; the locking and container rules are the same.
        /// </summary>
        public class StringEntityPool : AbstractEntityPool
        {
            #region General Pool Functions

            /// <summary>
            /// This method throws an exception for all pointless exceptions on pool operations.
            /// </summary>
            /// <param name="fullTypeName">Type of the full.</param>
            /// <param name="ex">The ex.</param>
            private static void ThrowNewPoolStatusException(String fullTypeName, Exception ex)
            {
                var sb = new StringBuilder();
                sb.Append("A pool operation caused an exception. There are currently the following pools in store: \r\n");
                foreach (string str in Pool.Keys)
                {
                    // Here a key whose value is not a string-keyed container is listed as invalid.
                    var container = Pool[str] as Container<IdentifiableEntity<String>>;
                    if (container == null)
                    {
                        sb.Append(String.Format("Invalid container for key {0}.", str));
                    }
                    else
                    {
                        sb.Append(String.Format("Container for type {0}, {1} with {2} entities in store.\r\n",
                                                container.EntityName, container.EntityTypeName, container.Entities.Count));
                    }
                }
                throw new WelreRelEntityPoolException(sb.ToString(), ex);
            }

            /// <summary>
            /// Creates and adds an entity container for a given type to the pool and returns it.
            /// </summary>
            /// <param name="entity">The entity.</param>
            private static Container<IdentifiableEntity<String>> CreateEntityContainer(IdentifiableEntity<String> entity)
            {
                // Containers are keyed by the runtime type's full name, exactly as in the int
                // pool.
                var fullTypeName = entity.GetType().FullName;
                if (fullTypeName == null)
                {
                    throw new NullReferenceException("Entity had a null type.");
                }
                // create new container
                var nec = new Container<IdentifiableEntity<String>>
                {
                    EntityName = entity.GetType().Name,
                    EntityTypeName = fullTypeName,
                    EntityUpdatedTicks = 0,
                    Entities = new List<IdentifiableEntity<String>>()
                };

                try
                {
                    Pool.Add(fullTypeName, nec);
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.LogWarning("BusinessAccess - Pooling", String.Format("Failed to create entity container. Error: {0}", LogHelper.BuildExceptionString(ex)));

                    // this is a failsave mechanism against segregation operations
                    // if an addition of a new pool fails because it was already added, we return here - in all other cases the exception gets thrown again
                    if (Pool[fullTypeName] != null)
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Pooling", String.Format("Found in pool at second try."));
                        return Pool[fullTypeName] as Container<IdentifiableEntity<String>>;
                    }
                    try
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Pooling", String.Format("Readding to pool"));
                        Pool.Add(fullTypeName, nec);
                    }
                    catch (Exception ex2)
                    {
                        ThrowNewPoolStatusException(fullTypeName, ex2);
                    }
                }
                return nec;
            }

            /// <summary>
            /// Creates the entity container.
            /// </summary>
            /// <param name="t">The t.</param>
            private static Container<IdentifiableEntity<String>> CreateEntityContainer(Type t)
            {
                // Type-based creation, used for empty refills and for markers on types with no
                // entities yet.
                var fullTypeName = t.FullName;
                if (fullTypeName == null)
                {
                    throw new NullReferenceException("Entity had a null type.");
                }

                // create new container
                var nec = new Container<IdentifiableEntity<String>>
                {
                    EntityName = t.Name,
                    EntityTypeName = fullTypeName,
                    EntityUpdatedTicks = 0,
                    Entities = new List<IdentifiableEntity<String>>()
                };

                try
                {
                    Pool.Add(fullTypeName, nec);
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.LogWarning("BusinessAccess - Pooling", String.Format("Failed to create entity container. Error: {0}", LogHelper.BuildExceptionString(ex)));

                    // this is a failsave mechanism against segregation operations
                    // if an addition of a new pool fails because it was already added, we return here - in all other cases the exception gets thrown again
                    if (Pool[fullTypeName] != null)
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Pooling", String.Format("Found in pool at second try."));
                        return Pool[fullTypeName] as Container<IdentifiableEntity<String>>;
                    }
                    try
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Pooling", String.Format("Readding to pool"));
                        Pool.Add(fullTypeName, nec);
                    }
                    catch (Exception ex2)
                    {
                        ThrowNewPoolStatusException(fullTypeName, ex2);
                    }
                }
                return nec;
            }

            /// <summary>
            /// Adds the entity to the pool. The pool containers are created on the fly when an entity of type is added.
            /// </summary>
            /// <param name="entity">Entity of any type. Can not be null.</param>
            /// <param name="checkForExistingId">Entities all have a ID that must be unique inside each type. This stays true
            /// if there entities with the same ID do not overwrite each other inside each container. If false, duplicates are 
            /// not checked for performance reasons.</param>
            public static void AddToPool(IdentifiableEntity<String> entity, Boolean checkForExistingId)
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                lock (SyncLock)
                {
                    // Both null and "" are rejected. Whitespace-only IDs are accepted.
                    if (entity.ID == null || entity.ID.Equals(String.Empty))
                    {
                        var error =
                            String.Format(
                                "Elements with IDs that are null or empty strings can not be added to the entity pool. {0} is an invalid ID for pool to object {1}.",
                                entity.ID, entity.GetType().FullName);
                        LogHelper.Logger.LogFatal("BusinessAccess - Pooling", error);
                        throw new ArgumentException(error);
                    }

                    // if no container can be found in the dictionary, create a new one
                    Container<IdentifiableEntity<String>> ec = GetEntityContainer(entity);
                    // The container is created on first add, with its marker at 0.
                    if (ec == null)
                    {
                        // create container for type
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Initializing entity container for object of type {0}.", entity.GetType().Name));
                        }
                        ec = CreateEntityContainer(entity);
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Entity container for object of type {0} initialized.", entity.GetType().Name));
                        }
                    }

                    // at this point a container must have been initialized
                    if (ec.Entities.Count == 0)
                    {
                        ec.Entities.Add(entity);
                    }
                    else
                    {
                        // Without the check, entities with equal IDs accumulate side by side.
                        if (checkForExistingId)
                        {
                            // The IDs are compared with string ==, which compares values. The
                            // match is case-sensitive and ordinal.
                            IdentifiableEntity<String> existingEntity = ec.Entities.Find(e => e != null && e.ID == entity.ID);
                            if (existingEntity != null)
                            {
                                Boolean success = ec.Entities.Remove(existingEntity);
                            }
                        }
                        ec.Entities.Add(entity);
                    }
                }
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }

            /// <summary>
            /// Frees current pool of that type and refills it. (This can be used to segregate or make a complete refill.)
            /// </summary>
            /// <param name="entities">The entities.</param>
            /// <exception cref="System.ArgumentException">List of entities can not be null.</exception>
            public static void FreeAndRefillPool(IdentifiableEntity<String>[] entities, Type t)
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                lock (SyncLock)
                {
                    if (entities == null)
                    {
                        LogHelper.Logger.LogError("BusinessAccess - Pooling", String.Format("List of entities can not be null."));
                        throw new ArgumentException("List of entities can not be null.");
                    }
                    // Same free-then-refill sequence as the int pool; the type's marker resets to
                    // 0.
                    FreeSinglePool(t);
                    if (entities.Length > 0)
                    {
                        for (int i = 0; i < entities.Length; i++)
                        {
                            // Null elements are logged and skipped.
                            if (entities[i] != null)
                                AddToPool(entities[i], false);
                            else
                            {
                                LogHelper.Logger.LogWarning("BusinessAccess - Pooling", String.Format("While adding entity of type {0} a null entity was encountered.", t.FullName));
                            }
                        }
                    }
                    else
                    {
                        // An empty array leaves an empty container, so reads return an empty array
                        // rather than null.
                        Container<IdentifiableEntity<String>> ec = GetEntityContainer(t);
                        if (ec == null)
                        {
                            ec = CreateEntityContainer(t);
                        }
                    }
                }
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }

            /// <summary>
            /// Gets the pool of the specific element given.
            /// </summary>
            /// <param name="entity">The entity.</param>
            /// <returns></returns>
            public static Object[] GetAllFromPool(IdentifiableEntity<String> entity)
            {
                return GetAllFromPool(entity.GetType());
            }

            public static Boolean IsInPool(IdentifiableEntity<String> entity)
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                try
                {
                    lock (SyncLock)
                    {
                        Container<IdentifiableEntity<String>> container = GetEntityContainer(entity);

                        if (container == null)
                            return false;
                        // Returns false for an unknown type without creating a container.
                        return container.Entities.FirstOrDefault(e => e != null && e.ID == entity.ID) != null;
                    }
                }
                finally
                {
                    LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
                }
            }

            /// <summary>
            /// Creates the container if it is missing and overwrites the marker unconditionally.
            /// </summary>
            public static void MarkPoolUpdated(IdentifiableEntity<String> entity, Int64 markerValue)
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                lock (SyncLock)
                {
                    Container<IdentifiableEntity<String>> ec = GetEntityContainer(entity);
                    if (ec == null)
                    {
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Initializing entity container for object of type {0}.", entity.GetType().Name));
                        }
                        ec = CreateEntityContainer(entity);
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Entity container for object of type {0} initialized.", entity.GetType().Name));
                        }
                    }
                    ec.EntityUpdatedTicks = markerValue;
                    if (LogHelper.DebugLogging)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Pool for entity {0} marked as updated.", entity.GetType().Name));
                    }

                }
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }

            public static void MarkPoolUpdated(Type t, Int64 markerValue)
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                lock (SyncLock)
                {
                    Container<IdentifiableEntity<String>> ec = GetEntityContainer(t);
                    if (ec == null)
                    {
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Initializing entity container for object of type {0}.", t.Name));
                        }
                        ec = CreateEntityContainer(t);
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Entity container for object of type {0} initialized.", t.Name));
                        }
                    }
                    ec.EntityUpdatedTicks = markerValue;
                    if (LogHelper.DebugLogging)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Pool for entity {0} marked as updated.", t.Name));
                    }

                }
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }

            /// <summary>
            /// Frees a single pool. ONLY USE IF YOU KNOW WHAT YOU ARE DOING!
            /// </summary>
            /// <param name="entity">The entity.</param>
            public static void FreeSinglePool(IdentifiableEntity<String> entity)
            {
                // Drops the container together with its marker.
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                lock (SyncLock)
                {
                    Container<IdentifiableEntity<String>> ec = GetEntityContainer(entity);
                    if (ec != null)
                        Pool.Remove(ec.EntityTypeName);
                }
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }

            /// <summary>
            /// Frees a single pool. ONLY USE IF YOU KNOW WHAT YOU ARE DOING!
            /// </summary>
            /// <param name="t"></param>
            private static void FreeSinglePool(Type t)
            {
                // Runs without taking the lock; the caller must already hold SyncLock.
                Container<IdentifiableEntity<String>> ec = GetEntityContainer(t);
                if (ec != null)
                    Pool.Remove(ec.EntityTypeName);
            }

            public static Int64 GetMarker(IdentifiableEntity<String> entity)
            {
                return GetMarker(entity.GetType());
            }
            /// <summary>
            /// Creates an empty container for an unknown type and returns 0.
            /// </summary>
            public static Int64 GetMarker(Type t)
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                try
                {
                    lock (SyncLock)
                    {
                        Container<IdentifiableEntity<String>> ec = GetEntityContainer(t);
                        if (ec == null)
                        {
                            ec = CreateEntityContainer(t);
                        }

                        return ec.EntityUpdatedTicks;
                    }
                }
                finally
                {
                    LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
                }
            }

            /// <summary>
            /// Gets all entities of the specified type that are currently in the pool.
            /// </summary>
            /// <param name="t">Type to return pool for.</param>
            /// <returns>
            /// All entities of the specified type that are currently in the pool or null if no container for this 
            /// type was found.
            /// </returns>
            public static Object[] GetAllFromPool(Type t)
            {
                // Returns null if no container exists, and an empty array if the container is
                // empty.
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                try
                {
                    lock (SyncLock)
                    {
                        Container<IdentifiableEntity<String>> ec = GetEntityContainer(t);
                        if (ec == null)
                            return null;
                        return ec.Entities.ToArray();
                    }
                }
                finally
                {
                    LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
                }
            }

            #endregion

            #region Helper Functions

            /// <summary>
            /// Gets the entity container.
            /// </summary>
            /// <param name="entity">The entity.</param>
            /// <returns></returns>
            protected static Container<IdentifiableEntity<String>> GetEntityContainer(Object entity)
            {
                // The lookup uses the runtime type of the object passed in.
                var fullTypeName = entity.GetType().FullName;
                if (fullTypeName == null)
                {
                    throw new NullReferenceException("Entity had a null type.");
                }

                return Pool[fullTypeName] as Container<IdentifiableEntity<String>>;
            }

            /// <summary>
            /// Gets an entity container.
            /// </summary>
            /// <param name="t">Type of the entities.</param>
            /// <returns>Container containing all entities of the given type.</returns>
            protected static Container<IdentifiableEntity<String>> GetEntityContainer(Type t)
            {
                var fullTypeName = t.FullName;
                if (fullTypeName == null)
                {
                    throw new NullReferenceException("Entity had a null type.");
                }

                return Pool[fullTypeName] as Container<IdentifiableEntity<String>>;
            }
            #endregion

        }

        #endregion

        #region Fields

        /// <summary>
        /// This one lock object is shared by both nested pools.
        /// </summary>
        private static readonly Object SyncLock = new Object();
        private const String LockName = "EntityPoolLock";

        /// <summary>
        /// Holds the result of the first configuration read; null means the setting has not been
        /// read yet.
        /// </summary>
        private static Boolean? _poolEnabled;

        #endregion

        #region Public API

        /// <summary>
        /// Overload resolution picks the pool from the static type of the ID.
        /// </summary>
        public static void AddToPool(IdentifiableEntity<Int32> entity, Boolean checkForExistingId)
        {
            IntegerEntityPool.AddToPool(entity, checkForExistingId);
        }

        public static void AddToPool(IdentifiableEntity<String> entity, Boolean checkForExistingId)
        {
            StringEntityPool.AddToPool(entity, checkForExistingId);
        }

        /// <summary>
        /// The Type argument selects the container that is freed. It should match the runtime type
        /// of the array elements, or the old container stays while the new entities go into their
        /// own type's container.
        /// </summary>
        public static void FreeAndRefillPool(IdentifiableEntity<Int32>[] entities, Type t)
        {
            IntegerEntityPool.FreeAndRefillPool(entities, t);
        }

        public static void FreeAndRefillPool(IdentifiableEntity<String>[] entities, Type t)
        {
            StringEntityPool.FreeAndRefillPool(entities, t);
        }

        public static Boolean IsInPool(IdentifiableEntity<Int32> entity)
        {
            return IntegerEntityPool.IsInPool(entity);
        }

        public static Boolean IsInPool(IdentifiableEntity<String> entity)
        {
            return StringEntityPool.IsInPool(entity);
        }


        /// <summary>
        /// Determines whether [is pooling of specific entity enabled] [the specified t].
        /// </summary>
        /// <param name="t">The t.</param>
        /// <returns>
        ///   <c>true</c> if [is pooling of specific entity enabled] [the specified t]; otherwise, <c>false</c>.
        /// </returns>
        public static Boolean PoolingOfSpecificEntityEnabled(Type t)
        {
            // When pooling is globally off, every type is reported as disabled, without reading
            // the per-type setting.
            if (!PoolingEnabled)
                return false;
            // This assumes the section exists. PoolingEnabled throws when the section is missing,
            // but only the first time it reads the configuration.
            var s = ConfigHelper.GetSection("welreRel.server/welreRel.server.businessLayer");
            // The key is the lower-cased short type name plus "PoolEnabled"; a type named Device
            // reads "devicePoolEnabled". Types with the same short name in different namespaces
            // share one setting.
            var val = s.GetValue(t.Name.ToLower() + "PoolEnabled");
            // A missing or empty per-type setting means enabled.
            if (String.IsNullOrEmpty(val))
                return true;
            // Boolean.Parse accepts only "true" or "false", in any case and with surrounding
            // whitespace. Any other value throws FormatException.
            return Boolean.Parse(val);
        }

        /// <summary>
        /// Clears both pools. After this, every GetMarker call returns 0 again.
        /// </summary>
        public static void ClearPools()
        {
            IntegerEntityPool.FreeAll();
            StringEntityPool.FreeAll();
        }

        public static Boolean PoolingEnabled
        {
            get
            {
                // The configuration is read only once and then cached. Later edits to the file
                // have no effect until the process restarts.
                if (_poolEnabled == null)
                {
                    var s = ConfigHelper.GetSection("welreRel.server/welreRel.server.businessLayer");
                    if (s == null)
                    {
                        LogHelper.Logger.LogFatal("BusinessAccess - Pooling", "Setting section missing for entity pooling. Configuration file may be missing or corrupt.");
                        throw new ApplicationException("Setting section missing for entity pooling. Configuration file may be missing or corrupt.");
                    }
                    var val = s.GetValue("entityPoolEnabled");
                    // A missing value is a fatal configuration error rather than defaulting to
                    // off.
                    if (val == null || val.Length == 0)
                    {
                        LogHelper.Logger.LogFatal("BusinessAccess - Pooling", "Entity Pooling is not configured. Set \"entityPoolEnabled\" to true or false in configuration file.");
                        throw new ApplicationException("Entity Pooling is not configured. Set \"entityPoolEnabled\" to true or false in configuration file.");
                    }
                    // Boolean.Parse throws FormatException for anything other than true or false.
                    // In that case nothing is cached, so the next access reads the configuration
                    // again.
                    _poolEnabled = Boolean.Parse(val);
                }
                return _poolEnabled.Value;
            }
        }

        #endregion

        #region Entity Specific Pool and IntraCommunication Stuff

        /// <summary>
        /// The pool is updated first and the shared store second. If the pool update throws, the
        /// other components are not told about the new marker.
        /// </summary>
        public static void MarkPoolAndIntraComStoreUpdated(IdentifiableEntity<Int32> entity, Int64 markerValue)
        {
            IntegerEntityPool.MarkPoolUpdated(entity, markerValue);

            #region Intra Communication
            // The shared store is keyed by the runtime type, the same type the pool container
            // uses.
            IntraCommunicationStore.SetEntityMarker(entity.GetType(), markerValue);
            #endregion
        }

        /// <summary>
        /// Updates only the local marker; other components keep seeing their previous value.
        /// </summary>
        public static void MarkPoolUpdated(IdentifiableEntity<Int32> entity, Int64 markerValue)
        {
            IntegerEntityPool.MarkPoolUpdated(entity, markerValue);
        }

        public static void MarkPoolAndIntraComStoreUpdated(IdentifiableEntity<String> entity, Int64 markerValue)
        {
            StringEntityPool.MarkPoolUpdated(entity, markerValue);

            #region Intra Communication
            IntraCommunicationStore.SetEntityMarker(entity.GetType(), markerValue);
            #endregion
        }

        public static void MarkPoolUpdated(IdentifiableEntity<String> entity, Int64 markerValue)
        {
            StringEntityPool.MarkPoolUpdated(entity, markerValue);
        }

        public static void MarkPoolAndIntraComStoreUpdated(Type t, Int64 markerValue)
        {
            // IsSubclassOf is false for the type itself, so passing IdentifiableEntity<Int32> or
            // IdentifiableEntity<String> throws. The int check runs first.
            if (t.IsSubclassOf(typeof(IdentifiableEntity<Int32>)))
                IntegerEntityPool.MarkPoolUpdated(t, markerValue);
            else if (t.IsSubclassOf(typeof(IdentifiableEntity<String>)))
                StringEntityPool.MarkPoolUpdated(t, markerValue);
            else
                throw new ArgumentException("Invalid type for pool fetching.");

            #region Intra Communication
            // This runs only when one of the pools accepted the type, because an invalid type
            // throws before reaching it.
            IntraCommunicationStore.SetEntityMarker(t, markerValue);
            #endregion
        }

        /// <summary>
        /// Same type dispatch as above, without notifying the shared store.
        /// </summary>
        public static void MarkPoolUpdated(Type t, Int64 markerValue)
        {
            if (t.IsSubclassOf(typeof(IdentifiableEntity<Int32>)))
                IntegerEntityPool.MarkPoolUpdated(t, markerValue);
            else if (t.IsSubclassOf(typeof(IdentifiableEntity<String>)))
                StringEntityPool.MarkPoolUpdated(t, markerValue);
            else
                throw new ArgumentException("Invalid type for pool fetching.");
        }

        /// <summary>
        /// Gets the specified entities from the pool. Be sure to check for null.
        /// Entities are sorted by it's added position in the pool. The pool itself is not sorted in anyways for performance.
        /// </summary>
        /// <returns> The specified entities from the pool.</returns>
        public static T[] GetAllFromPool<T>()
        {
            // Null means the type has no container; an empty array means the type is pooled but
            // empty.
            var entities = GetAllFromPool(typeof(T));
            if (entities == null)
                return null;

            var ret = new T[entities.Length];
            // Each element is cast to T during the copy. Elements come from the container of
            // typeof(T), so they are of that runtime type.
            entities.CopyTo(ret, 0);
            return ret;
        }

        /// <summary>
        /// Gets the specified entities from the pool. Be sure to check for null.
        /// Entities are sorted by it's added position in the pool. The pool itself is not sorted in anyways for performance.
        /// </summary>
        public static Object[] GetAllFromPool(Type t)
        {
            // Dispatch is by base class. A type deriving from neither entity base class throws
            // instead of returning null.
            if (t.IsSubclassOf(typeof(IdentifiableEntity<Int32>)))
                return IntegerEntityPool.GetAllFromPool(t);
            if (t.IsSubclassOf(typeof(IdentifiableEntity<String>)))
                return StringEntityPool.GetAllFromPool(t);
            throw new ArgumentException("Invalid type for pool fetching.");
        }

        public static Object[] GetAllFromPool(IdentifiableEntity<Int32> entity)
        {
            return IntegerEntityPool.GetAllFromPool(entity);
        }

        public static Object[] GetAllFromPool(IdentifiableEntity<String> entity)
        {
            return StringEntityPool.GetAllFromPool(entity);
        }
        
        /// <summary>
        /// Reads the marker through the runtime type. An unknown type gets an empty container and a
        /// return value of 0.
        /// </summary>
        public static Int64 GetMarker(IdentifiableEntity<Int32> entity)
        {
            return IntegerEntityPool.GetMarker(entity.GetType());
        }

        public static Int64 GetMarker(IdentifiableEntity<String> entity)
        {
            return StringEntityPool.GetMarker(entity.GetType());
        }

        /// <summary>
        /// The same dispatch as GetAllFromPool, but a known type with no container gets one created
        /// as a side effect.
        /// </summary>
        public static Int64 GetMarker(Type t)
        {
            if (t.IsSubclassOf(typeof(IdentifiableEntity<Int32>)))
                return IntegerEntityPool.GetMarker(t);
            if (t.IsSubclassOf(typeof(IdentifiableEntity<String>)))
                return StringEntityPool.GetMarker(t);
            throw new ArgumentException("Invalid type for marker fetching.");
        }
        #endregion
    }
}
