/*
 * Declares five quote-source choices, where None is value zero and so the default.
 */
namespace PritaTia.NT
{
    public enum PritaTiaQuoteSource
    {
        None,
        Last,
        BidAskMid,
        Bid,
        Ask
    }
}
