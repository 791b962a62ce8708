namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>Compact POS sale row for customer 360 history.</summary>
public sealed record CustomerPosSaleSummaryContract(
    Guid SaleId,
    string SaleNumber,
    string Status,
    long GrandTotalMinor,
    long RemainingReceivableMinor,
    DateTimeOffset CreatedAtUtc);
