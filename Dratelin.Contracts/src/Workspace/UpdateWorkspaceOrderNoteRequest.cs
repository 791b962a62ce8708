/*
 * Immutable record pairing an operation id and expected version with new problem text.
 */
using System;

namespace Dratelin.Contracts.Workspace;

public sealed record UpdateWorkspaceOrderNoteRequest(
    Guid OperationId,
    long ExpectedVersion,
    string ProblemDescription);
