/*
 * Folds portfolio events into immutable PortfolioSnapshot records, reports the condition of broker
 * P&L, and estimates a position's local value from a market quote. Apply is fed each event
 * together with the snapshot it returned last time. SnapshotStarted opens a new account
 * generation, and events from any other generation or account are ignored. The snapshot moves from
 * Loading to Ready once values, positions and account readiness are all in, while Stopped,
 * Invalidated and Error demote it and freeze its data until the next start. BrokerPnlStatus and
 * Estimate only read a snapshot, and Estimate uses ParseNumber for multiplier text.
 */
using System.Globalization;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>Projects immutable portfolio events into the current dashboard state.</summary>
public static class PortfolioProjection
{
   /// <summary>
   /// Parses with the invariant culture and Float style, so "2e3" gives 2000 and "1,5" gives null
   /// because thousands separators are not allowed; text that parses to decimal.MaxValue also gives
   /// null.
   /// </summary>
   public static decimal? ParseNumber(string value) =>
      decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture,
         out var parsed) && parsed != decimal.MaxValue
            ? parsed : null;

   /// <summary>Applies one event without mixing superseded account generations.</summary>
   public static PortfolioSnapshot Apply(PortfolioSnapshot snapshot,
      PortfolioEvent item)
   {
      // A start event is checked before the generation filter, so it replaces values, positions,
      // P&L and flags in any state; it is the only way out of Stale, Unavailable, Empty or
      // Historical.
      if (item.Kind == PortfolioEventKind.SnapshotStarted)
      {
         return new PortfolioSnapshot
         {
            Account = item.Account,
            Generation = item.Generation,
            Connection = item.Connection,
            State = PortfolioState.Loading,
            StartedAtUtc = item.ReceivedAtUtc,
            Message = "Recorded snapshot started.",
         };
      }
      // Returning the same instance means leftover events from an earlier generation or another
      // account cannot touch the current state.
      if (snapshot.Generation != item.Generation || snapshot.Account != item.Account
         || snapshot.State is PortfolioState.Empty or PortfolioState.Historical)
      {
         return snapshot;
      }
      if (item.Kind == PortfolioEventKind.Stopped)
      {
         // Keep the last real snapshot. Show only that it may now be outdated.
         return snapshot with
         {
            State = PortfolioState.Stale,
            Message = "Waiting for the recorded reconciliation snapshot.",
         };
      }
      // Error maps to Unavailable and Invalidated maps to Stale; both keep the existing data and
      // only replace the message with the event's.
      if (item.Kind is PortfolioEventKind.Invalidated or PortfolioEventKind.Error)
      {
         return snapshot with
         {
            State = item.Kind == PortfolioEventKind.Error
               ? PortfolioState.Unavailable : PortfolioState.Stale,
            Message = item.Message,
         };
      }
      // After a demotion, data events and heartbeats are dropped until a new SnapshotStarted
      // arrives.
      if (snapshot.State is PortfolioState.Stale or PortfolioState.Unavailable)
      {
         return snapshot;
      }
      // Each data event that reaches the switch advances LastReceivedAtUtc, except Heartbeat,
      // which returns the unchanged snapshot and discards this copy.
      var next = snapshot with { LastReceivedAtUtc = item.ReceivedAtUtc };
      switch (item.Kind)
      {
         case PortfolioEventKind.AccountValue:
            // Values are upserted by Key plus Currency, so a new (NetLiquidation, USD) replaces
            // the old USD entry but leaves (NetLiquidation, EUR) in place; sorting keeps the array
            // order independent of arrival order.
            var value = item.Value ?? throw new InvalidDataException("Missing account value.");
            next = next with
            {
               Values = snapshot.Values
                  .Where(existing => existing.Key != value.Key
                     || existing.Currency != value.Currency)
                  .Append(value)
                  .OrderBy(existing => existing.Key)
                  .ThenBy(existing => existing.Currency)
                  .ToArray(),
            };
            // The readiness flag changes only when an AccountReady value arrives, and any raw text
            // other than "true", compared without case, clears it.
            if (value.Key.Equals("AccountReady", StringComparison.OrdinalIgnoreCase))
            {
               next = next with
               {
                  AccountReady = value.RawValue.Equals("true", StringComparison.OrdinalIgnoreCase),
               };
            }
            break;
         case PortfolioEventKind.Position:
            var position = item.Position ?? throw new InvalidDataException("Missing position.");
            // Positions are keyed by Instrument.StableKey, and a zero quantity removes the entry
            // instead of storing it.
            var remainingPositions = snapshot.Positions
               .Where(existing => existing.Instrument.StableKey != position.Instrument.StableKey);
            next = next with
            {
               Positions = (position.Quantity == 0m
                     ? remainingPositions
                     : remainingPositions.Append(position))
                  .OrderBy(existing => existing.Instrument.DisplaySymbol)
                  .ToArray(),
            };
            if (position.Quantity == 0m)
            {
               // The dictionary is copied so the earlier snapshot stays unchanged; the flat moment
               // is recorded only for ConId above zero, but P&L rows matching the ConId are
               // removed either way.
               var flatMoments = new Dictionary<int, DateTimeOffset>(
                  snapshot.FlatPositionObservedAtUtcByConId);
               if (position.Instrument.ConId > 0)
               {
                  flatMoments[position.Instrument.ConId] = item.ReceivedAtUtc;
               }
               next = next with
               {
                  PositionPnls = snapshot.PositionPnls
                     .Where(existing => existing.ConId != position.Instrument.ConId)
                     .ToArray(),
                  FlatPositionObservedAtUtcByConId = flatMoments,
               };
            }
            else if (snapshot.FlatPositionObservedAtUtcByConId
               .ContainsKey(position.Instrument.ConId))
            {
               // A later open exposure supersedes an earlier flat witness.
               var flatMoments = new Dictionary<int, DateTimeOffset>(
                  snapshot.FlatPositionObservedAtUtcByConId);
               // Reopening an instrument deletes its flat record, so the map only lists
               // instruments whose latest position event was flat.
               flatMoments.Remove(position.Instrument.ConId);
               next = next with { FlatPositionObservedAtUtcByConId = flatMoments };
            }
            break;
         case PortfolioEventKind.BrokerPnl:
            var pnl = item.Pnl ?? throw new InvalidDataException("Missing broker P&L.");
            // A P&L without ConId is account-level; a position-level P&L is kept only if a
            // position with that ConId exists right now, otherwise it is dropped while the receipt
            // time still advances.
            if (pnl.ConId is null)
            {
               next = next with { AccountPnl = pnl };
            }
            else if (snapshot.Positions.Any(position =>
               position.Instrument.ConId == pnl.ConId))
            {
               next = next with
               {
                  PositionPnls = snapshot.PositionPnls
                     .Where(existing => existing.ConId != pnl.ConId)
                     .Append(pnl)
                     .OrderBy(existing => existing.ConId)
                     .ToArray(),
               };
            }
            break;
         case PortfolioEventKind.ValuesComplete:
            next = next with { ValuesComplete = true };
            break;
         case PortfolioEventKind.PositionsComplete:
            // Each PositionsComplete overwrites the completion time, so it reflects the latest
            // one.
            next = next with
            {
               PositionsComplete = true,
               PositionsCompletedAtUtc = item.ReceivedAtUtc,
            };
            break;
         case PortfolioEventKind.Heartbeat:
            return snapshot;
         default:
            throw new InvalidDataException("Unknown portfolio event.");
      }
      // This fires only after an AccountReady value has arrived and was not "true"; it clears
      // CompletedAtUtc so a later recovery records a fresh completion time.
      if (!next.AccountReady && next.Values.Any(value => value.Key.Equals("AccountReady", StringComparison.OrdinalIgnoreCase)))
      {
         return next with
         {
            State = PortfolioState.Loading,
            CompletedAtUtc = null,
            Message = "IB reports that the account is not ready. Refresh after the broker reset completes.",
         };
      }
      // All three flags are required. The ?? keeps the first completion time across later events,
      // so completion at t1 followed by an update at t2 still shows t1, and any drop back to
      // incomplete resets it to null.
      var complete = next.ValuesComplete && next.PositionsComplete && next.AccountReady;
      return next with
      {
         State = complete ? PortfolioState.Ready : PortfolioState.Loading,
         CompletedAtUtc = complete
            ? next.CompletedAtUtc ?? item.ReceivedAtUtc : null,
         Message = complete
            ? "Initial account values and positions received. Subsequent changes are streamed by IB."
            : !next.AccountReady
               ? "IB reports that this account is not ready."
               : "Waiting for both account and position snapshots.",
      };
   }

   /// <summary>
   /// Checks run in order and the first match wins, so age and quantity are judged only for a live
   /// snapshot and a non-Unavailable P&amp;L.
   /// </summary>
   public static string BrokerPnlStatus(PortfolioSnapshot snapshot, BrokerPnl? pnl,
      DateTimeOffset now)
   {
      if (pnl is null) return "No recorded P&L response.";
      if (snapshot.State is not (PortfolioState.Loading or PortfolioState.Ready))
      {
         return "Historical / unavailable account snapshot.";
      }
      if (pnl.State == BrokerPnlState.Unavailable) return "Unavailable: " + pnl.Message;
      if (now < pnl.ReceivedAtUtc) return "Receipt timestamp is ahead of the session clock.";
      var age = now - pnl.ReceivedAtUtc;
      if (pnl.State == BrokerPnlState.Pending)
      {
         // For a Pending P&L, age is measured from its receipt; one received at 0 s and checked at
         // 31 s reports no response, while one checked at 29 s is still waiting.
         return age > TimeSpan.FromSeconds(30)
            ? "No IB response after 30 seconds." : "Waiting for IB P&L.";
      }
      // Any other P&L received more than 10 s ago is reported as old before its amounts are
      // inspected.
      if (age > TimeSpan.FromSeconds(10)) return "Last received P&L is older than 10 seconds.";
      if (pnl.ConId is { } conId)
      {
         var position = snapshot.Positions.FirstOrDefault(
            existing => existing.Instrument.ConId == conId);
         // With no matching position, position?.Quantity is null and differs from a non-null P&L
         // quantity, so a missing position and a quantity mismatch give the same message.
         if (pnl.Quantity is null || position?.Quantity != pnl.Quantity)
         {
            return "P&L quantity differs from the position snapshot or is unavailable.";
         }
      }
      // Value is required only for position-level P&L; account-level P&L needs only the daily,
      // unrealized and realized amounts.
      return pnl.Daily.HasValue && pnl.Unrealized.HasValue && pnl.Realized.HasValue
         && (pnl.ConId is null || pnl.Value.HasValue)
            ? "Recent IB response; valuation time not supplied."
            : "Recent response; some amounts are unset by IB.";
   }

   public static PositionEstimate Estimate(AccountPosition position,
      IReadOnlyList<InstrumentRuntimeState> market, DateTimeOffset now)
   {
      // Stocks whose multiplier text does not parse fall back to 1; other types keep a null
      // multiplier and fail the checks below.
      const int multiplier = 1;
      // Matching requires a positive ConId, so instruments without a ConId never pick up a market
      // state.
      var state = market.FirstOrDefault(item =>
         item.Instrument.ConId > 0 && item.Instrument.ConId == position.Instrument.ConId);
      var currency = position.Instrument.Currency;
      var marketMultiplier = ParseNumber(position.Instrument.Multiplier);
      if (position.Instrument.SecurityType == "STK" && marketMultiplier is null)
         marketMultiplier = multiplier;
      var quote = state?.Quote;
      if (position.Instrument.SecurityType is not ("STK" or "FUT" or "OPT" or "FOP"))
      {
         return new PositionEstimate(position, null, marketMultiplier, null, null,
            currency, "No valuation model for this instrument type.");
      }
      // Any failed requirement returns no price or notional: subscription, liveness, a last price
      // that is positive and fresh within 30 s by QuoteFreshness, a positive multiplier, and a
      // currency that is non-empty and equal in position and market state.
      if (quote is null || state is null || !state.IsSubscribed || state.IsStale
         || state.QuoteStatus.State != InstrumentFeedStateKind.Live
         || !QuoteFreshness.Last(quote, now, TimeSpan.FromSeconds(30)) || quote.Last <= 0m
         || marketMultiplier is not > 0m || currency.Length == 0
         || state.Instrument.Currency != currency)
      {
         return new PositionEstimate(position, null, marketMultiplier, null, null,
            currency, "Fresh live price, currency and multiplier required.");
      }
      decimal notional;
      try
      {
         // Quantity 2, last 10.5 and multiplier 100 give a notional of 2100; with average cost
         // 1000 the estimate is 2100 − 2 × 1000 = 100.
         notional = checked(position.Quantity * quote.Last * marketMultiplier.Value);
         return new PositionEstimate(position, quote.Last, marketMultiplier, notional,
            position.AverageCost is { } cost
               ? checked(notional - position.Quantity * cost)
               : null,
            currency, position.Instrument.SecurityType == "FUT"
               ? "Local notional estimate from last price; not broker equity."
               : "Local estimate from last price; excludes exit fees and FX.")
         { PriceTimestampUtc = QuoteFreshness.LastAt(quote) };
      }
      catch (OverflowException)
      {
         // Overflow in either product discards all computed numbers but keeps the multiplier and
         // currency.
         return new PositionEstimate(position, null, marketMultiplier, null, null,
            currency, "Values exceed supported numeric range.");
      }
   }
}
