/*
 * Exception carrying a message and an optional inner cause for security checks.
 */
namespace PritaLio.SetupRunner;

internal sealed class SetupSecurityException(string message, Exception? innerException = null) : Exception(message, innerException);
