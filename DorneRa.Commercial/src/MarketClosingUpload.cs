/*
 * Three outcomes of a market closing upload: no batch, confirmed, or deferred.
 */
namespace DorneRa.Commercial;

public enum MarketClosingUpload { NoBatch, Confirmed, Deferred }
