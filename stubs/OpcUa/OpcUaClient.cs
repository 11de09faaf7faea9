// Stand-in for OpcUaHelper's OpcUaClient and the OPC Foundation's Opc.Ua stack, which no registry
// here serves. It also stands in for the server: each "opc.tcp://host:port" URL has one in-memory
// address space, shared by every client of that URL.
using Opc.Ua;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace OpcUaHelper
{
    /// <summary>
    /// Client of one server URL at a time.
    /// </summary>
    public class OpcUaClient
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> servers = new ConcurrentDictionary<string, ConcurrentDictionary<string, object>>();

        private ConcurrentDictionary<string, object> nodes;

        public int ReconnectPeriod { get; set; }

        public UserIdentity UserIdentity { get; set; }

        public bool Connected
        {
            get { return nodes != null; }
        }

        /// <summary>
        /// Connects only to an "opc.tcp://" URL; any other leaves the client disconnected.
        /// </summary>
        public void ConnectServer(string url)
        {
            if (url != null && url.StartsWith("opc.tcp://"))
            {
                nodes = servers.GetOrAdd(url, t => new ConcurrentDictionary<string, object>());
            }
        }

        public void Disconnect()
        {
            nodes = null;
        }

        /// <summary>
        /// One value per node, in order; a node never written has no value.
        /// </summary>
        public List<DataValue> ReadNodes(NodeId[] nodeIds)
        {
            return nodeIds.Select(t => new DataValue(nodes.TryGetValue(t.Identifier, out object value) ? value : null)).ToList();
        }

        public bool WriteNodes(string[] tags, object[] values)
        {
            for (int i = 0; i < tags.Length; i++)
            {
                nodes[tags[i]] = values[i];
            }
            return true;
        }
    }
}

namespace Opc.Ua
{
    public class AnonymousIdentityToken
    {
    }

    public class UserIdentity
    {
        public UserIdentity(AnonymousIdentityToken token)
        {
        }
    }

    /// <summary>
    /// A node id in its text form, such as "ns=2;s=Speed".
    /// </summary>
    public class NodeId
    {
        public NodeId(string text)
        {
            Identifier = text;
        }

        public string Identifier { get; }
    }

    public class DataValue
    {
        public DataValue(object value)
        {
            WrappedValue = new Variant { Value = value };
        }

        public Variant WrappedValue { get; }
    }

    public struct Variant
    {
        public object Value { get; set; }
    }
}
