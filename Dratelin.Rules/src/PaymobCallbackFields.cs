/*
 * Carries callback values as raw strings, declared in the order CalculatePaymobCallbackHmac
 * concatenates them. Any value may be null, which the MAC treats as empty.
 */
using System.Security.Cryptography;

namespace Dratelin.Rules;

public readonly record struct PaymobCallbackFields(
    string AmountCents,
    string CreatedAt,
    string Currency,
    string ErrorOccured,
    string HasParentTransaction,
    string Id,
    string IntegrationId,
    string Is3dSecure,
    string IsAuth,
    string IsCapture,
    string IsRefunded,
    string IsStandalonePayment,
    string IsVoided,
    string OrderId,
    string Owner,
    string Pending,
    string SourceDataPan,
    string SourceDataSubType,
    string SourceDataType,
    string Success);
