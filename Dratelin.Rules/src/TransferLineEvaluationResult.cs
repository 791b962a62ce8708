namespace Dratelin.Rules
{
    /// <summary>
    /// As a record, equality compares all five members by value.
    /// </summary>
    public sealed record TransferLineEvaluationResult(global::System.Guid VariantId, int DispatchedQuantity, int ReceivedQuantity, int VarianceQuantity, bool AssertLowInventoryAlert);
}
