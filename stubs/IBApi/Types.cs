// Stand-in for the data types of Interactive Brokers' C# client library (IBApi): contracts, market
// data, orders and executions, as the project's code and the TWS stand-in use them. Own code.
namespace IBApi;

public class Contract
{
    public int ConId { get; set; }
    public string Symbol { get; set; } = "";
    public string SecType { get; set; } = "";
    /// <summary>Futures: "yyyyMMdd" expiry or "yyyyMM" contract month.</summary>
    public string LastTradeDateOrContractMonth { get; set; } = "";
    public string? Multiplier { get; set; } = "";
    public string Exchange { get; set; } = "";
    public string PrimaryExch { get; set; } = "";
    public string Currency { get; set; } = "";
    public string LocalSymbol { get; set; } = "";
    public string TradingClass { get; set; } = "";
    /// <summary>Filled in symbol search results only.</summary>
    public string Description { get; set; } = "";

    public override string ToString() => $"{SecType} {(LocalSymbol.Length > 0 ? LocalSymbol : Symbol)} {Exchange} {Currency} ({ConId})";
}

public class ContractDetails
{
    public Contract Contract { get; set; } = new();
    public string MarketName { get; set; } = "";
    public double MinTick { get; set; }
    /// <summary>Comma list, paired by position with <see cref="MarketRuleIds"/>.</summary>
    public string ValidExchanges { get; set; } = "";
    public string MarketRuleIds { get; set; } = "";
    public string LongName { get; set; } = "";
    public string ContractMonth { get; set; } = "";
    public string RealExpirationDate { get; set; } = "";
    public string Industry { get; set; } = "";
    public string Category { get; set; } = "";
    public string Subcategory { get; set; } = "";
    public string TimeZoneId { get; set; } = "";
    /// <summary>"yyyyMMdd:HHmm-yyyyMMdd:HHmm;yyyyMMdd:CLOSED;..." in <see cref="TimeZoneId"/>.</summary>
    public string TradingHours { get; set; } = "";
    public string LiquidHours { get; set; } = "";
    public int UnderConId { get; set; }
}

public class ContractDescription
{
    public Contract Contract { get; set; } = new();
    public string[] DerivativeSecTypes { get; set; } = [];
}

/// <summary>One row of a market rule: from <see cref="LowEdge"/> upwards prices move by <see cref="Increment"/>.</summary>
public class PriceIncrement
{
    public double LowEdge { get; set; }
    public double Increment { get; set; }
}

public static class TickType
{
    public const int BID_SIZE = 0, BID = 1, ASK = 2, ASK_SIZE = 3, LAST = 4, LAST_SIZE = 5, HIGH = 6, LOW = 7,
        VOLUME = 8, CLOSE = 9, OPEN = 14, LAST_TIMESTAMP = 45, SHORTABLE = 46, RT_VOLUME = 48, HALTED = 49,
        RT_TRD_VOLUME = 77, SHORTABLE_SHARES = 89;
}

public class TagValue
{
    public string Tag { get; set; } = "";
    public string Value { get; set; } = "";
}

public class TickAttrib
{
    public bool CanAutoExecute { get; set; }
    public bool PastLimit { get; set; }
    public bool PreOpen { get; set; }
}

public class TickAttribLast
{
    public bool PastLimit { get; set; }
    public bool Unreported { get; set; }
}

public class TickAttribBidAsk
{
    public bool BidPastLow { get; set; }
    public bool AskPastHigh { get; set; }
}

/// <summary>A historical bar; <see cref="Time"/> is "yyyyMMdd HH:mm:ss zone", epoch seconds or "yyyyMMdd".</summary>
public class Bar
{
    public string Time { get; set; } = "";
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public decimal Volume { get; set; }
    public int Count { get; set; }
    public decimal WAP { get; set; }
}

/// <summary>A midpoint tick; <see cref="Time"/> is epoch seconds.</summary>
public class HistoricalTick
{
    public long Time { get; set; }
    public double Price { get; set; }
    public decimal Size { get; set; }
}

public class HistoricalTickBidAsk
{
    public long Time { get; set; }
    public TickAttribBidAsk TickAttribBidAsk { get; set; } = new();
    public double PriceBid { get; set; }
    public double PriceAsk { get; set; }
    public decimal SizeBid { get; set; }
    public decimal SizeAsk { get; set; }
}

public class HistoricalTickLast
{
    public long Time { get; set; }
    public TickAttribLast TickAttribLast { get; set; } = new();
    public double Price { get; set; }
    public decimal Size { get; set; }
    public string Exchange { get; set; } = "";
    public string SpecialConditions { get; set; } = "";
}

/// <summary>An order. Prices left at <see cref="double.MaxValue"/> are unset.</summary>
public class Order
{
    public int OrderId { get; set; }
    public int ClientId { get; set; }
    public long PermId { get; set; }
    public int ParentId { get; set; }
    /// <summary>"BUY" or "SELL".</summary>
    public string Action { get; set; } = "BUY";
    public decimal TotalQuantity { get; set; }
    /// <summary>"MKT", "LMT", "STP" or "TRAIL".</summary>
    public string OrderType { get; set; } = "LMT";
    public double LmtPrice { get; set; } = double.MaxValue;
    /// <summary>Stop price of STP, trailing amount of TRAIL.</summary>
    public double AuxPrice { get; set; } = double.MaxValue;
    public double TrailStopPrice { get; set; } = double.MaxValue;
    public double TrailingPercent { get; set; } = double.MaxValue;
    public string Tif { get; set; } = "DAY";
    public string GoodTillDate { get; set; } = "";
    public string OcaGroup { get; set; } = "";
    public int OcaType { get; set; }
    public string OrderRef { get; set; } = "";
    public bool Transmit { get; set; } = true;
    public string Account { get; set; } = "";
    public bool OutsideRth { get; set; }
    public decimal FilledQuantity { get; set; }
}

public class OrderState
{
    public string Status { get; set; } = "";
    public double Commission { get; set; } = double.MaxValue;
    public string CommissionCurrency { get; set; } = "";
    public string WarningText { get; set; } = "";
    public string CompletedTime { get; set; } = "";
    public string CompletedStatus { get; set; } = "";
}

public class Execution
{
    public int OrderId { get; set; }
    public int ClientId { get; set; }
    public string ExecId { get; set; } = "";
    /// <summary>"yyyyMMdd HH:mm:ss UTC".</summary>
    public string Time { get; set; } = "";
    public string AcctNumber { get; set; } = "";
    public string Exchange { get; set; } = "";
    /// <summary>"BOT" or "SLD".</summary>
    public string Side { get; set; } = "";
    public decimal Shares { get; set; }
    public double Price { get; set; }
    public long PermId { get; set; }
    public int Liquidation { get; set; }
    public decimal CumQty { get; set; }
    public double AvgPrice { get; set; }
    public string OrderRef { get; set; } = "";
}

/// <summary>Empty fields and a ClientId of 0 match everything.</summary>
public class ExecutionFilter
{
    public int ClientId { get; set; }
    public string AcctCode { get; set; } = "";
    /// <summary>"yyyyMMdd HH:mm:ss" UTC: only executions from then on.</summary>
    public string Time { get; set; } = "";
    public string Symbol { get; set; } = "";
    public string SecType { get; set; } = "";
    public string Exchange { get; set; } = "";
    /// <summary>"BUY" or "SELL".</summary>
    public string Side { get; set; } = "";
}

public class CommissionReport
{
    public string ExecId { get; set; } = "";
    public double Commission { get; set; }
    public string Currency { get; set; } = "";
    /// <summary><see cref="double.MaxValue"/> when the execution opened a position.</summary>
    public double RealizedPNL { get; set; } = double.MaxValue;
}
