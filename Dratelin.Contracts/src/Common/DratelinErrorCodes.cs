/*
 * Holds a fixed set of error codes as string constants, so every piece of code that reports or
 * checks a failure uses the same spelling for it.
 */
namespace Dratelin.Contracts.Common;

/// <summary>
/// Because these are const fields, their values are copied into each assembly that uses them when
/// it compiles, so changing a value only takes effect after those assemblies are rebuilt.
/// </summary>
public static class DratelinErrorCodes
{
    /// <summary>
    /// Each value is the member name in upper-case words joined by underscores, and every value is
    /// distinct; new codes should keep both rules.
    /// </summary>
    public const string AuthRequired = "AUTH_REQUIRED";
    public const string SessionRevoked = "SESSION_REVOKED";
    public const string InvalidCredentials = "INVALID_CREDENTIALS";
    public const string AccountLockedOut = "ACCOUNT_LOCKED_OUT";
    public const string MfaRequired = "MFA_REQUIRED";
    public const string ReauthenticationRequired = "REAUTHENTICATION_REQUIRED";
    public const string ActionForbidden = "ACTION_FORBIDDEN";
    public const string CsrfValidationFailed = "CSRF_VALIDATION_FAILED";
    public const string CsrfOriginMismatch = "CSRF_ORIGIN_MISMATCH";
    public const string InvalidOrExpiredToken = "INVALID_OR_EXPIRED_TOKEN";
    public const string ResourceNotFound = "RESOURCE_NOT_FOUND";
    public const string VersionConflict = "VERSION_CONFLICT";
    public const string IdempotencyPayloadMismatch = "IDEMPOTENCY_PAYLOAD_MISMATCH";
    public const string LimitReached = "LIMIT_REACHED";
    public const string SelfPrivilegeEscalationForbidden = "SELF_PRIVILEGE_ESCALATION_FORBIDDEN";
    public const string LastActiveOwnerProtected = "LAST_ACTIVE_OWNER_PROTECTED";
    public const string BranchFeatureDisabled = "BRANCH_FEATURE_DISABLED";
    public const string BranchArchived = "BRANCH_ARCHIVED";
    public const string TenantCommercialReadOnly = "TENANT_COMMERCIAL_READ_ONLY";
    public const string FieldValidationFailed = "FIELD_VALIDATION_FAILED";
    public const string RateLimitExceeded = "RATE_LIMIT_EXCEEDED";
    public const string TemporarilyUnavailable = "TEMPORARILY_UNAVAILABLE";
}
