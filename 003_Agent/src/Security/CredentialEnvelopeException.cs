/*
 * Exception whose short code string is both its message and its Code property.
 */
namespace Agent.Security;

public sealed class CredentialEnvelopeException : Exception
{
    public CredentialEnvelopeException(string code) : base(code) => Code = code;
    public string Code { get; }
}
