/*
 * Declares one enum whose values label separate sign-in failure causes.
 */
using System.Web.Script.Serialization;

namespace ZenraTix.Desktop
{
    /// <summary>
    /// Values default to 0 (Offline) through 4 (InvalidCodeFormat).
    /// </summary>
    internal enum AuthErrorKind
    {
        Offline,
        InvalidSession,
        InvalidInput,
        ServerError,
        InvalidCodeFormat
    }
}
