using System;
using JalveTor.Core;

namespace PritaTia.NT
{
    /// <summary>
    /// Sizing maths of the indicator. The shared parts hand on to <see cref="RiskMath"/>, the
    /// Manager's own maths compiled into the same dll, so both sides size alike.
    /// </summary>
    public static class PritaTiaMath
    {
        /// <summary>Decimal places of a step (volume or tick); see <see cref="RiskMath.VolumeDigits"/>.</summary>
        public static int VolumeDigits(double step)
        {
            return RiskMath.VolumeDigits(step);
        }

        /// <summary>
        /// Price snapped to the spec's tick grid and rounded to its digits, so equal levels
        /// compare equal.
        /// </summary>
        public static double SnapPrice(PritaTiaSymbolSpec spec, double price)
        {
            if (spec == null || double.IsNaN(price) || double.IsInfinity(price)) return price;
            double snapped = RiskMath.Snap(price, spec.TickSize);
            int digits = Math.Max(0, Math.Min(15, spec.Digits));
            return Math.Round(snapped, digits, MidpointRounding.AwayFromZero);
        }

        /// <summary>Loss of one lot over a stop distance, commission included; 0 = cannot size.</summary>
        public static double LossPerLot(PritaTiaSymbolSpec spec, double distance)
        {
            if (spec == null) return 0;
            return RiskMath.LossPerLot(distance, spec.TickSize, spec.TickValue, spec.CommissionPerLot);
        }

        /// <summary>
        /// Size that loses at most <paramref name="riskMoney"/> between entry and stop: floored to
        /// the step, clamped to min/max (see <see cref="RiskMath.Lots"/>); 0 when it cannot size.
        /// </summary>
        public static double LotsForRisk(PritaTiaSymbolSpec spec, double entry, double sl, double riskMoney)
        {
            if (spec == null) return 0;
            double distance = Math.Abs(entry - sl);
            if (double.IsNaN(distance) || double.IsInfinity(distance)) return 0;
            // The risk money is the whole budget: 100 % of it.
            return RiskMath.Lots(riskMoney, 100.0, distance, spec.TickSize, spec.TickValue,
                                 spec.CommissionPerLot, spec.VolumeStep, spec.VolumeMin, spec.VolumeMax);
        }

        /// <summary>Reward:risk of a set; 0 when entry equals SL.</summary>
        public static double RrOf(double entry, double sl, double tp)
        {
            return RiskMath.Rr(entry, sl, tp);
        }

        /// <summary>
        /// One pip in price: the tick size for futures and index; for forex the pip of a 3- or
        /// 5-digit quote (0.01 / 0.0001, else the tick), times the pip multiplier.
        /// </summary>
        public static double PipSize(PritaTiaSymbolSpec spec)
        {
            if (spec == null) return 0;
            if (!spec.IsForex) return spec.TickSize;
            double pip = (spec.Digits == 3 || spec.Digits == 5)
                ? Math.Pow(10, -(spec.Digits - 1))
                : spec.TickSize;
            double mult = spec.PipsMultiplier > 0 ? spec.PipsMultiplier : 1.0;
            return pip * mult;
        }

        /// <summary>Take profit at <paramref name="rr"/> times the stop distance beyond entry.</summary>
        public static double TakeProfitFor(double entry, double sl, double rr)
        {
            return entry + (entry - sl) * rr;
        }

        /// <summary>Money at risk: balance x percent / 100; 0 when either is not positive.</summary>
        public static double RiskMoney(double balance, double riskPercent)
        {
            if (!(balance > 0) || !(riskPercent > 0)) return 0;
            return balance * riskPercent / 100.0;
        }
    }
}
