namespace EvmeTec.Operations;

// Owned by the command line issue.
internal static class PassiveDoctor
{
    internal static IReadOnlyList<DoctorCheck> Read(string dataRoot, string serviceState) => throw new NotImplementedException();
}
