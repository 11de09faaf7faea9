using Newtonsoft.Json;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace PRIRATIX.Modular.Redis
{
    /// <summary>
    /// Values and write queues on the Redis server named by the appSettings key RedisConnection.
    /// Values are kept as JSON under their key; a queue is a Redis list of JSON groups, oldest
    /// first. Errors are caught and told through reason.
    /// </summary>
    public static class RedisHelper
    {
        private static ConnectionMultiplexer connection;
        private static readonly object locker = new object();

        /// <summary>
        /// Connects on first use, and again after a failed attempt.
        /// </summary>
        private static IDatabase Db
        {
            get
            {
                lock (locker)
                {
                    if (connection == null)
                    {
                        connection = ConnectionMultiplexer.Connect(ConfigurationManager.AppSettings["RedisConnection"]);
                    }
                    return connection.GetDatabase();
                }
            }
        }

        public static bool Add<T>(string key, T value, ref string reason)
        {
            try
            {
                return Db.StringSet(key, JsonConvert.SerializeObject(value));
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Gives default(T) for a missing key or on an error.
        /// </summary>
        public static T Get<T>(string key, out string reason)
        {
            reason = null;
            try
            {
                RedisValue value = Db.StringGet(key);
                return value.IsNull ? default(T) : JsonConvert.DeserializeObject<T>(value);
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return default(T);
            }
        }

        public static bool Exists(string key, ref string reason)
        {
            try
            {
                return Db.KeyExists(key);
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Appends the group to the queue: 1 on success, 0 on an error.
        /// </summary>
        public static int AddGroup(string queue, WriteGroupEntity group, ref string reason)
        {
            try
            {
                Db.ListRightPush(queue, JsonConvert.SerializeObject(group));
                return 1;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return 0;
            }
        }

        /// <summary>
        /// Whether a group of that name is queued. An error counts as queued, so nothing is added.
        /// </summary>
        public static bool CheckGroup(string queue, string groupName, out string reason)
        {
            reason = null;
            List<WriteGroupEntity> groups = GetGroups(queue, ref reason);
            return groups == null || groups.Any(t => t.groupName == groupName);
        }

        /// <summary>
        /// The queued groups, oldest first: an empty list when none, null on an error.
        /// </summary>
        public static List<WriteGroupEntity> GetGroups(string queue, ref string reason)
        {
            try
            {
                return Db.ListRange(queue).Select(t => JsonConvert.DeserializeObject<WriteGroupEntity>(t)).ToList();
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Removes every queued group of that name and gives how many were removed, -1 on an error.
        /// </summary>
        public static int DelGroup(string queue, string groupName, ref string reason)
        {
            try
            {
                IDatabase db = Db;
                long removed = 0;
                foreach (RedisValue item in db.ListRange(queue))
                {
                    if (JsonConvert.DeserializeObject<WriteGroupEntity>(item).groupName == groupName)
                    {
                        removed += db.ListRemove(queue, item);
                    }
                }
                return (int)removed;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return -1;
            }
        }
    }
}
