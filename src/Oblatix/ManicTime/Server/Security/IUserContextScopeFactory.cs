using System;

namespace Oblatix.ManicTime.Server.Security;

public interface IUserContextScopeFactory
{
    /// <summary>
    /// Makes the context current for the code that runs until the scope is disposed.
    /// </summary>
    IDisposable Create(UserContext userContext);
}
