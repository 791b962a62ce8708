/*
 * Request records for creating and updating a supplier; optional fields default to null or zero,
 * so callers pass only what they set.
 */
using System;

namespace Dratelin.Contracts.Purchasing
{
    /// <summary>
    /// Only creation takes a supplier code and opening payable amount.
    /// </summary>
    public sealed record CreateSupplierApiRequest(
        string DisplayName,
        string SupplierCode = null,
        string RawPhone = null,
        string PhoneProfileCode = null,
        string TaxRegistrationNumber = null,
        int PaymentTermsDays = 0,
        long OpeningPayableMinor = 0,
        string GeneralNotes = null,
        Guid? OperationId = null);

    /// <summary>
    /// Unlike creation, update carries ExpectedRowVersion, which is 0 when the caller omits it.
    /// </summary>
    public sealed record UpdateSupplierApiRequest(
        string DisplayName,
        string RawPhone = null,
        string PhoneProfileCode = null,
        string TaxRegistrationNumber = null,
        int PaymentTermsDays = 0,
        string GeneralNotes = null,
        long ExpectedRowVersion = 0,
        Guid? OperationId = null);
}
