// Stand-in for the NinjaTrader 8 host API, compile-time only; not the real thing.
// It declares just the accounts, orders, instruments and connections that BelvaRix.cs uses,
// with the plainest bodies. At run time the host supplies the real types.
using System;
using System.Collections.Generic;

namespace NinjaTrader.Cbi
{
    public enum ConnectionStatus { Connected }

    public enum Provider { Playback }

    public enum InstrumentType { Forex, Future }

    public enum MarketPosition { Flat, Long }

    public enum OrderAction { Buy, Sell }

    public enum OrderType { Market, Limit, StopMarket }

    public enum OrderEntry { Manual }

    public enum TimeInForce { Day }

    public enum OrderState { Submitted, Accepted, Working, TriggerPending, ChangePending, ChangeSubmitted, PartFilled, Filled }

    public enum AccountItem { CashValue }

    public enum Currency { UsDollar }

    public class MasterInstrument
    {
        public InstrumentType InstrumentType { get; set; }
        public double TickSize { get; set; }
        public double PointValue { get; set; }
    }

    public class Instrument
    {
        public long Id { get; set; }
        public string FullName { get; set; }
        public MasterInstrument MasterInstrument { get; set; }
    }

    public class Order
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public Instrument Instrument { get; set; }
        public OrderState OrderState { get; set; }
        public int Filled { get; set; }
        public double StopPrice { get; set; }
    }

    public class Position
    {
        public Instrument Instrument { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
        public double AveragePrice { get; set; }
    }

    public class Account
    {
        public static List<Account> All { get; set; } = new List<Account>();

        public string Name { get; set; }
        public ConnectionStatus ConnectionStatus { get; set; }
        public List<Order> Orders { get; set; } = new List<Order>();
        public List<Position> Positions { get; set; } = new List<Position>();

        /// <summary>
        /// Always 0 here; NinjaTrader returns the account's value for the item.
        /// </summary>
        public double Get(AccountItem item, Currency currency) { return 0; }

        public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, OrderEntry orderEntry,
                                 TimeInForce timeInForce, int quantity, double limitPrice, double stopPrice,
                                 string oco, string name, DateTime gtd, object custom)
        {
            // Returns null here, where NinjaTrader returns the new order.
            return null;
        }

        /// <summary>
        /// These do nothing here; in NinjaTrader they submit, change and cancel the given orders.
        /// </summary>
        public void Submit(IEnumerable<Order> orders) { }
        public void Change(IEnumerable<Order> orders) { }
        public void Cancel(IEnumerable<Order> orders) { }
    }

    public class ConnectionOptions
    {
        public Provider Provider { get; set; }
    }

    public class Connection
    {
        public static Connection PlaybackConnection { get; set; }
        public static List<Connection> Connections { get; set; } = new List<Connection>();

        public ConnectionOptions Options { get; set; }
        public ConnectionStatus Status { get; set; }
    }

    public class ConnectionStatusEventArgs : EventArgs
    {
        public ConnectionStatus Status { get; set; }
        public ConnectionStatus PriceStatus { get; set; }
        public ConnectionStatus PreviousPriceStatus { get; set; }
    }
}
