namespace PritaTia.NT
{
    /// <summary>
    /// Where on the chart the card renders, anchored to a viewport corner.
    /// Mirrors <c>NinjaTrader.NinjaScript.Indicators.PritaTiaCardCorner</c>.
    /// </summary>
    public enum PritaTiaCardAnchor
    {
        /// <summary>
        /// Values match PritaTiaCardCorner one for one, so a cast between the two enums keeps the
        /// same corner.
        /// </summary>
        BottomLeft = 0,
        TopLeft = 1,
        TopRight = 2,
        BottomRight = 3
    }

    /// <summary>
    /// What kind of data source the bound context is.
    /// </summary>
    public enum PritaTiaDataContext
    {
        /// <summary>
        /// Unknown is 0, so a default-initialised value means the data source has not been
        /// determined.
        /// </summary>
        Unknown = 0,
        Live = 1,
        Playback = 2,
        TickReplay = 3,
        Historical = 4,
        NoConnection = 5
    }
}
