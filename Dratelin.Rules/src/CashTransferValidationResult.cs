/*
 * Cash transfer check outcome: validity flag, error code and message.
 */
namespace Dratelin.Rules;

public sealed record CashTransferValidationResult(
    bool IsValid,
    string ErrorCode,
    string ErrorMessageAr
);
