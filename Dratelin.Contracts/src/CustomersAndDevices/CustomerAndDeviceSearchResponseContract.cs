/*
 * Returns the customer and device matches for a query, together with the normalized name, phone
 * and identifier tokens.
 */
namespace Dratelin.Contracts.CustomersAndDevices;

public sealed record CustomerAndDeviceSearchResponseContract(
    string Query,
    string NormalizedNameToken,
    string NormalizedPhoneToken,
    string NormalizedIdentifierToken,
    IReadOnlyList<CustomerSummaryContract> Customers,
    IReadOnlyList<DeviceSummaryContract> Devices);
