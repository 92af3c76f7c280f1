#if NET5_0_OR_GREATER
#nullable disable
#endif
namespace PritaTia.NT
{
    /// <summary>
    /// One command from the Manager, as read from <c>req_&lt;id&gt;.txt</c> by
    /// <see cref="PritaTiaBridge.Poll"/>.
    /// </summary>
    public sealed class PritaTiaRequest
    {
        /// <summary>Request id (32 hex chars); the answer goes to <c>res_&lt;Id&gt;.txt</c>.</summary>
        public string Id { get; set; }
        /// <summary>Command name, eg "risk", "calc", "open".</summary>
        public string Cmd { get; set; }
        /// <summary>When the Manager wrote it, Unix seconds UTC; 0 = unknown.</summary>
        public long Ts { get; set; }
        /// <summary>Instrument the Manager meant; empty = this chart.</summary>
        public string Symbol { get; set; }
        /// <summary>The "risk" argument as written (invariant culture), or empty.</summary>
        public string Risk { get; set; }
    }
}
