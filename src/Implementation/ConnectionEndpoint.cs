using System.Diagnostics;
using Belverex;
using MSLync;

namespace MUC.Implementation
{
    /// <summary>
    /// The program's one connection to the MUC service and its one Lync client broker.
    /// </summary>
    public static class ConnectionEndpoint
    {
        public static readonly MUCConsumer Service = new MUCConsumer { TraceLevel = TraceLevel.Verbose };

        public static readonly LyncBroker Lync = new LyncBroker { TraceLevel = TraceLevel.Verbose };
    }
}
