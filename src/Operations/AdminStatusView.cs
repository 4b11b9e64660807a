/*
 * Converts device rules and license state into admin-facing records, reporting only whether a
 * password hash or license key exists, never their values.
 */
using System.Text.Json.Serialization;
using EvmeTec.Policy;

namespace EvmeTec.Operations;

internal sealed record AdminDeviceView(
    string Id,
    string Name,
    string AllowedSource,
    string AllowedSender,
    SenderMode SenderMode,
    RecipientPolicy RecipientPolicy,
    HashSet<string> RecipientValues,
    string Username,
    bool PasswordConfigured,
    bool RequireTls,
    DeviceAuthMode AuthMode,
    bool Enabled,
    DeviceTlsMode TlsMode)
{
    /// <summary>
    /// Recipient values go into a new case-insensitive set, so entries differing only by case
    /// collapse: "A@x" and "a@x" become one.
    /// </summary>
    internal static AdminDeviceView From(DeviceRule device) => new(
        device.Id,
        device.Name,
        device.AllowedSource,
        device.AllowedSender,
        device.SenderMode,
        device.RecipientPolicy,
        device.RecipientValues.ToHashSet(StringComparer.OrdinalIgnoreCase),
        device.Username,
        device.PasswordHash is not null,
        device.RequireTls,
        device.AuthMode,
        device.Enabled,
        device.TlsMode);
}

/// <summary>
/// JsonRequired makes deserialization fail when any property is missing, though the timestamps may
/// appear as null.
/// </summary>
internal sealed record AdminLicenseStatus(
    [property: JsonRequired] string Status,
    [property: JsonRequired] DateTimeOffset? LastValidatedAt,
    [property: JsonRequired] DateTimeOffset? ExpiresAt,
    [property: JsonRequired] string ActivationId,
    [property: JsonRequired] bool Activated)
{
    /// <summary>
    /// Activated reflects only whether a key is stored, not Status or ExpiresAt.
    /// </summary>
    internal static AdminLicenseStatus From(LicenseState state) => new(
        state.Status,
        state.LastValidatedAt,
        state.ExpiresAt,
        state.ActivationId,
        state.LicenseKey is not null);
}
