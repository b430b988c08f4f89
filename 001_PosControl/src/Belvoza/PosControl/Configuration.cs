namespace Belvoza.PosControl;

/// <summary>
/// What registration saves in config.bin: the website origin, this terminal's identity and token,
/// the pinned signing key, and the POS executables that are enforced.
/// </summary>
record Configuration(string Origin, string DeviceId, string ShopId, string? DeviceToken, string PublicKey, List<Binding> Bindings);
