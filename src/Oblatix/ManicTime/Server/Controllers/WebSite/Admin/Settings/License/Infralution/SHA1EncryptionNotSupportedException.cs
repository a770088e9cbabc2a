/*
 * Carries no data of its own: its three constructors only pass an optional message and inner
 * exception through to the base Exception class.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

public class SHA1EncryptionNotSupportedException : Exception
{
    public SHA1EncryptionNotSupportedException()
    {
    }

    public SHA1EncryptionNotSupportedException(string message)
        : base(message)
    {
    }

    public SHA1EncryptionNotSupportedException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
