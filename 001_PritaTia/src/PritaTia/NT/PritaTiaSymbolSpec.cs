namespace PritaTia.NT
{
    /// <summary>
    /// The chart instrument as the sizing maths sees it: tick grid, money per point and the
    /// volume rules.
    /// </summary>
    public sealed class PritaTiaSymbolSpec
    {
        /// <summary>Instrument full name, eg "ES 12-25".</summary>
        public string Name { get; set; }
        /// <summary>True for a forex pair, whose pip is not its tick.</summary>
        public bool IsForex { get; set; }
        /// <summary>Smallest price step.</summary>
        public double TickSize { get; set; }
        /// <summary>Money per whole point of price for one lot or contract.</summary>
        public double PointValue { get; set; }
        /// <summary>Decimals a price is shown and rounded with.</summary>
        public int Digits { get; set; }
        /// <summary>Size step.</summary>
        public double VolumeStep { get; set; }
        /// <summary>Smallest size.</summary>
        public double VolumeMin { get; set; }
        /// <summary>Largest size; 0 or less means no cap.</summary>
        public double VolumeMax { get; set; }
        /// <summary>Commission per lot or contract, added to the loss at the stop.</summary>
        public double CommissionPerLot { get; set; }
        /// <summary>Pip multiplier, forex only.</summary>
        public double PipsMultiplier { get; set; }

        /// <summary>Money per tick for one lot: TickSize x PointValue.</summary>
        public double TickValue
        {
            get { return TickSize * PointValue; }
        }
    }
}
