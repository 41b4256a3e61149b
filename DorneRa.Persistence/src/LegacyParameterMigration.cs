/*
 * Declares four value-only enumerations for legacy parameter migration, each numbered from zero in
 * declaration order.
 */
namespace DorneRa.Persistence;

public enum LegacyParameterDisposition { Mapped, Preserved, Invalid }
public enum LegacyFutureChoiceMethod { ExactExpiry, BrokerContract }
public enum LegacyExchangeFamily { Daily, Contracts, Parameters, Accounts, Trades }
public enum LegacyExchangeValueKind { Text, Integer, Number }
