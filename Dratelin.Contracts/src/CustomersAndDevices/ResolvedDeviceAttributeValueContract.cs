namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>
/// A single value paired with its attribute-key label.
/// </summary>
public sealed record ResolvedDeviceAttributeValueContract(
    string AttributeKey,
    string LabelAr,
    string ValueKind,
    string Value,
    int AppliedVersionNumber,
    bool IsDefinitionArchived);
