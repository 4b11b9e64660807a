namespace EvmeTec.Storage;

/// <summary>
/// Stan blokady dostarczania dla aliasu.
/// </summary>
/// <param name="State">Stan blokady.</param>
/// <param name="ErrorClass">Klasa błędu.</param>
/// <param name="ErrorCode">Kod błędu.</param>
/// <param name="ErrorText">Tekst błędu.</param>
/// <param name="CreatedAt">Moment wykrycia stanu.</param>
public sealed record DeliveryBlock(
    string State,
    string ErrorClass,
    string ErrorCode,
    string ErrorText,
    DateTimeOffset CreatedAt);
