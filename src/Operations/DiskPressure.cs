/*
 * Classifies free disk space against two fixed thresholds, and admits a reservation only if it
 * leaves the stop floor free.
 */
namespace EvmeTec.Operations;

public static class DiskPressure
{
    /// <summary>
    /// 2 GiB for warning, and 500 MiB below which intake stops.
    /// </summary>
    public const long WarningBytes = 2_147_483_648;
    public const long StopBytes = 524_288_000;

    public static DiskPressureState Classify(long availableBytes) =>
        availableBytes < StopBytes
            ? DiskPressureState.Stop
            : availableBytes < WarningBytes
                ? DiskPressureState.Warning
                : DiskPressureState.Healthy;

    /// <summary>
    /// The limits are written as subtractions to avoid overflow. For example, with 1000 MiB
    /// available and 300 MiB reserved, at most 200 MiB more fits.
    /// </summary>
    public static bool CanReserve(long availableBytes, long reservedBytes, long requestedBytes) =>
        availableBytes >= StopBytes &&
        reservedBytes >= 0 && requestedBytes >= 0 &&
        reservedBytes <= availableBytes - StopBytes &&
        requestedBytes <= availableBytes - StopBytes - reservedBytes;
}

public enum DiskPressureState
{
    Healthy,
    Warning,
    Stop
}
