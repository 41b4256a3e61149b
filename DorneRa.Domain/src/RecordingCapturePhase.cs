namespace DorneRa.Domain;

/// <summary>Lifecycle marker role written beside ordinary broker envelopes.</summary>
public enum RecordingCapturePhase
{
    /// <summary>
    /// Each Started marker pairs with a Completed marker; a Started marker without one leaves the
    /// recording Open.
    /// </summary>
    Started,
    Completed
}
