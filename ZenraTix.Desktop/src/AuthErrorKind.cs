/*
 * Declares one enum whose values label separate sign-in failure causes.
 */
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
