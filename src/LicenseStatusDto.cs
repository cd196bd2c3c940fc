/*
 * Immutable record that carries the activation flag, edition name and detail text to callers.
 */
namespace FortuneKit.Licensing;

public sealed record LicenseStatusDto(bool IsActivated, string Edition, string Detail);
