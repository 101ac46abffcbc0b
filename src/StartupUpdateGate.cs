namespace CysaTia.Windows;

internal sealed class StartupUpdateGate(bool enabled)
{
    private bool attempted;
    internal bool Pending { get; private set; }
    /// <summary>
    /// Only the first startup check, before any attempt, sets Pending; later checks cannot re-arm
    /// it.
    /// </summary>
    internal void ObserveCheck(bool startupCheck, bool ready)
    {
        if (startupCheck && enabled && !attempted)
        {
            Pending = ready;
        }
    }
    internal bool TryBegin(bool gameBusy, bool accountBusy, bool gameDetected, bool maintenanceBusy)
    {
        // The startup observation is single-shot even when a later manual
        // check fails, so transient networking errors cannot trigger
        // repeated background installations.
        if (!Pending || attempted || gameBusy || accountBusy || gameDetected || maintenanceBusy)
        {
            return false;
        }
        // Marks the gate as used so a successful begin can never run twice.
        Cancel();
        return true;
    }
    internal void Cancel()
    {
        attempted = true;
        Pending = false;
    }
}
