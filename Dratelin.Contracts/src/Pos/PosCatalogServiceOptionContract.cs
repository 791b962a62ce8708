/*
 * Immutable record pairing a service type id with its code and display name.
 */
namespace Dratelin.Contracts.Pos;

public sealed record PosCatalogServiceOptionContract(Guid ServiceTypeId, string ServiceCode, string DisplayNameAr);
