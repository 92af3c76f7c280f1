namespace PritaTia.NT
{
    /// <summary>
    /// Placement result; Fits says whether RequiredW by RequiredH fits at X, Y.
    /// </summary>
    public struct PritaTiaPlacement
    {
        public float X;
        public float Y;
        public float RequiredW;
        public float RequiredH;
        public bool Fits;
    }

    /// <summary>
    /// None is the default value, so an unset source means no quote.
    /// </summary>
    public enum PritaTiaQuoteSource
    {
        None,
        Last,
        BidAskMid,
        Bid,
        Ask
    }

    public enum PritaTiaTone
    {
        Neutral,
        Up,
        Down,
        Warn
    }
}
