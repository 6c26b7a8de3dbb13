using Agent.Challenges;
using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>ACME http-01: deja la key authorization donde el servidor web del sitio la sirve
/// (<c>http://&lt;host&gt;/.well-known/acme-challenge/&lt;token&gt;</c>).</summary>
public sealed class PublishHttpChallengeHandler(IHttpChallengeWriter writer)
{
    public async Task<AgentCommandResult> HandleAsync(PublishHttpChallengeCommand cmd, CancellationToken ct)
    {
        // The token becomes a file name: base64url has no separator and no '.', so it cannot
        // leave the challenge directory.
        if (!HttpChallengeWriter.IsBase64Url(cmd.Token))
            return AgentCommandResult.Fail("ACME_TOKEN_INVALID");
        // RFC 8555 §8.1: token "." base64url(thumbprint). Anything else would publish arbitrary
        // content on the site.
        var prefix = cmd.Token + ".";
        if (cmd.KeyAuthorization is null
            || !cmd.KeyAuthorization.StartsWith(prefix, StringComparison.Ordinal)
            || !HttpChallengeWriter.IsBase64Url(cmd.KeyAuthorization[prefix.Length..]))
            return AgentCommandResult.Fail("ACME_KEY_AUTHORIZATION_INVALID");
        // A relative root would resolve against the service's working directory; a missing one is
        // served by nobody.
        if (string.IsNullOrEmpty(cmd.WebRoot) || !Path.IsPathFullyQualified(cmd.WebRoot) || !Directory.Exists(cmd.WebRoot))
            return AgentCommandResult.Fail("ACME_WEBROOT_NOT_FOUND");

        try
        {
            var path = await writer.WriteAsync(cmd.WebRoot, cmd.Token, cmd.KeyAuthorization, ct);
            return AgentCommandResult.Ok(new AgentStepResult("PublishHttpChallenge", true, path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return AgentCommandResult.Fail("ACME_CHALLENGE_WRITE_FAILED");
        }
    }
}
