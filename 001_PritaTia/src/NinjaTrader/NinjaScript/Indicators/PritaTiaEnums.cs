namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// Which viewport corner the key card is anchored to.
    /// </summary>
    public enum PritaTiaCardCorner
    {
        /// <summary>
        /// The numeric values must stay equal to those in PritaTiaCardAnchor, which mirrors this
        /// enum.
        /// </summary>
        BottomLeft = 0,
        TopLeft = 1,
        TopRight = 2,
        BottomRight = 3
    }

    /// <summary>
    /// Trade direction shown on the key card.
    /// </summary>
    public enum PritaTiaDirection
    {
        Long = 0,
        Short = 1,
    }
}
