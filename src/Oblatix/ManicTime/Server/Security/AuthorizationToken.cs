/*
 * Holds a user's allowed operations as a set. It answers membership checks and throws
 * UnauthorizedAccessException for operations not in the set; NotSet allows nothing.
 */
using System;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The operations that the server roles holding a user allow.
/// </summary>
public class AuthorizationToken(IEnumerable<Operation> operations)
{
    public static readonly AuthorizationToken NotSet = new([]);

    /// <summary>
    /// Duplicates collapse, so an operation granted by two roles is stored once.
    /// </summary>
    private readonly HashSet<Operation> _operations = [.. operations];

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
        {
            throw new UnauthorizedAccessException("Operation " + operation + " is not allowed.");
        }
    }
}
