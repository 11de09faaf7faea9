using System;
using System.Collections.Generic;

namespace PRIRATIX.Modular.Redis
{
    /// <summary>
    /// One entry of a PLC's Redis write queue: status 1 comes from WriteRedis, status 2 from a
    /// timed write group.
    /// </summary>
    [Serializable]
    public class WriteGroupEntity
    {
        public string groupName;

        public int queueStatus;

        public DateTime queueTime;

        public List<ParamData> writeList;
    }

    /// <summary>
    /// One tag of a queued write: the tag's FullName and the value as text.
    /// </summary>
    [Serializable]
    public class ParamData
    {
        public string paramName;

        public string paramValue;
    }
}
