using System;
using System.Collections.Generic;
using BridaVio.Futures.Core.Enums;

namespace BridaVio.Futures.Core.Models;

/// <summary>Filters and paging for the paginated signal log.</summary>
public class SignalQuery
{
    public string? Search;
    public FuturesSide? Direction;
    public GateResult? Gate;
    public SignalOutcome? Outcome;
    public bool? Executed;
    public bool? OpenOnly;
    public DateTime? FromUtc;
    public DateTime? ToUtc;
    public int Skip;
    public int Take = 12;
}

/// <summary>Filters and paging for the paginated trade history.</summary>
public class FillQuery
{
    public string? Search;
    public FuturesSide? Direction;
    public bool? Filled;
    public DateTime? FromUtc;
    public DateTime? ToUtc;
    public int Skip;
    public int Take = 12;
}

public class PagedResult<T>
{
    public IReadOnlyList<T> Items = new List<T>();
    public int Total;
    public int Skip;
    public int Take;

    public int PageCount
    {
        get
        {
            // At least one page even when there are no results, so pagination stays rendered.
            if (Take > 0)
            {
                return Math.Max(1, (Total + Take - 1) / Take);
            }
            return 1;
        }
    }

    public int Page
    {
        get
        {
            if (Take > 0)
            {
                return Skip / Take + 1;
            }
            return 1;
        }
    }
}

/// <summary>Number of signals per outcome bucket, for the Signal Log summary cards.</summary>
public class SignalCounts
{
    public int Total;
    public int GatePass;
    public int SentToBinance;
    public int Expired;
    public int Open;
}

/// <summary>Trade-history summary.</summary>
public class FillCounts
{
    public int Sent;
    public int Filled;
    public int Rejected;
    public decimal Fees;
    public decimal Funding;
}
