using System;
using System.Globalization;

namespace JalveTor.Core
{
    /// <summary>
    /// Risk-sizing math for the Manager UI: distance in pips, loss per lot,
    /// reward:risk, trade side, position size from risk, money at risk,
    /// price snapping and display formatting.
    ///
    /// No state, no I/O, no async: this is all pure computation.
    /// </summary>
    public static class RiskMath
    {
        /// <summary>Distance in pips: 0 when the pip size is unknown.</summary>
        public static double Pips(double distance, double pip)
        {
            if (!(pip > 0)) return 0;
            return Math.Abs(distance) / pip;
        }

        /// <summary>Loss per 1.0 lot if the stop distance is hit, including
        /// commission: (distance / tick size) x tick value + commission.</summary>
        public static double LossPerLot(double distance, double tickSize, double tickValue, double commission)
        {
            // A zero or negative stop distance, or an unknown tick size or value, gives 0, which
            // callers treat as "cannot size".
            if (distance <= 0) return 0;
            if (tickSize <= 0 || tickValue <= 0) return 0;
            // Example: a 0.0050 distance at tick 0.00001 and value 1.0 is 500 ticks, 500 money,
            // plus commission 7 gives 507 per lot.
            return (distance / tickSize) * tickValue + commission;
        }

        /// <summary>Reward:risk ratio: 0 when entry==SL.</summary>
        public static double Rr(double entry, double sl, double tp)
        {
            double risk = Math.Abs(entry - sl);
            double reward = Math.Abs(tp - entry);
            // The 1e-9 tolerance keeps a stop equal to entry, up to float noise, from dividing by
            // nearly zero.
            if (risk <= 1e-9) return 0;
            return reward / risk;
        }

        /// <summary>Position side from SL/TP: take-profit at or above the
        /// stop is a buy, anything else a sell.</summary>
        public static string Side(double sl, double tp)
        {
            // Equal SL and TP count as BUY.
            return tp >= sl ? "BUY" : "SELL";
        }

        /// <summary>Lots from a fixed account-risk percentage, floored to the
        /// volume step, then clamped to min/max (the max wins when the two
        /// conflict), then rounded to the step's own decimal digits away
        /// from zero.</summary>
        public static double Lots(
            double balance,
            double riskPercent,
            double distance,
            double tickSize,
            double tickValue,
            double commission,
            double volumeStep,
            double minVolume,
            double maxVolume)
        {
            double riskMoney = balance * riskPercent / 100.0;
            double lossPerLot = LossPerLot(distance, tickSize, tickValue, commission);
            // A zero or negative balance or risk, or an unsizable stop, gives 0 lots rather than
            // the minimum volume.
            if (riskMoney <= 0 || lossPerLot <= 0) return 0;

            double lots = riskMoney / lossPerLot;
            // Flooring never exceeds the risk budget: 100 / 507 = 0.197 lots with step 0.01
            // becomes 0.19. The 1e-9 step tolerance keeps an exact multiple whole: 0.29 / 0.01
            // gives 28.999999999999996, which must floor to 29, not 28.
            if (volumeStep > 0) lots = Math.Floor(lots / volumeStep + 1e-9) * volumeStep;
            // Nesting Min outside Max lets maxVolume override minVolume; a maxVolume of 0 or less
            // means no cap.
            lots = Math.Min(maxVolume > 0 ? maxVolume : lots, Math.Max(minVolume, lots));
            // Rounding to the step's digits strips float residue from the floor, e.g.
            // 0.19000000000000003 becomes 0.19.
            return Round(lots, volumeStep);
        }

        /// <summary>Money at risk for a given lot count if the stop distance
        /// is hit.</summary>
        public static double MoneyAtRisk(double lots, double distance, double tickSize, double tickValue, double commission)
        {
            // Commission is inside LossPerLot, so it scales with lots too, and an unsizable stop
            // gives 0.
            return lots * LossPerLot(distance, tickSize, tickValue, commission);
        }

        /// <summary>Price snapped to the symbol's tick grid.</summary>
        public static double Snap(double price, double tickSize)
        {
            if (tickSize <= 0) return price;
            return Math.Round(price / tickSize) * tickSize;
        }

        /// <summary>Decimal places a volume step needs, up to 8; 2 when the
        /// step is not positive.</summary>
        public static int VolumeDigits(double step)
        {
            if (step <= 0) return 2;
            int digits = 0;
            double probe = step;
            // Step 0.01 goes 0.01, 0.1, 1 and yields 2; the 1e-9 tolerance absorbs float error,
            // and 8 caps steps that never become whole.
            while (digits < 8 && Math.Abs(probe - Math.Round(probe)) > 1e-9)
            {
                probe *= 10;
                digits++;
            }
            return digits;
        }

        /// <summary>Round lots to the symbol's own step precision,
        /// rounding half away from zero.</summary>
        public static double Round(double lots, double step)
        {
            int digits = VolumeDigits(step);
            return Math.Round(lots, digits, MidpointRounding.AwayFromZero);
        }

        /// <summary>Format a price for display at the symbol's own digit
        /// precision, clamped to 0..8 digits, with the invariant culture.</summary>
        public static string Fmt(double price, int digits)
        {
            // F-format takes 0..8 here; the invariant culture always prints a '.' decimal
            // separator, whatever the user's locale.
            int d = Math.Max(0, Math.Min(8, digits));
            return price.ToString("F" + d.ToString(), CultureInfo.InvariantCulture);
        }
    }
}
