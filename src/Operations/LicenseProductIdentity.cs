/*
 * Reads the product's organization and benefit identifiers from assembly metadata and reports
 * whether both are well-formed GUIDs.
 */
using System.Reflection;

namespace EvmeTec.Operations;

public sealed record LicenseProductIdentity(string OrganizationId, string BenefitId)
{
    public static LicenseProductIdentity FromAssembly(Assembly assembly)
    {
        // ToDictionary throws if the same metadata key appears twice; absent keys become empty
        // strings.
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(attribute => attribute.Key, attribute => attribute.Value ?? string.Empty,
                StringComparer.Ordinal);
        return new(
            metadata.GetValueOrDefault("EvmeTecPolarOrganizationId") ?? string.Empty,
            metadata.GetValueOrDefault("EvmeTecPolarBenefitId") ?? string.Empty);
    }

    /// <summary>
    /// Format "D" requires the hyphenated 36-character form.
    /// </summary>
    public bool IsConfigured =>
        Guid.TryParseExact(OrganizationId, "D", out _) && Guid.TryParseExact(BenefitId, "D", out _);
}
