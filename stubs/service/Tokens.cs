// Stand-in written for this project's tests: signs and checks the RS256 JWTs the stand-in service hands out.
// Written from the callers (ServiceToken, PrinetorWorker), not from any product source.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ServiceStandIn;

/// <summary>
/// RS256 tokens made with the RSA 2048 key embedded from private-key.pem. Header {"alg":"RS256","typ":"JWT"};
/// payload claims: iss, typ ("access"/"refresh"), jti, org (organization GUID), org_name, user (email),
/// scopes (string array), features (string array), device (device id, device tokens only), iat, exp (Unix seconds).
/// </summary>
public static class Tokens
{
    public static RSA Key { get; } = LoadKey();

    /// <summary>The public half as .NET RSA XML, byte-for-byte what is served at /files/certs/public-prod.xml.</summary>
    public static string PublicKeyXml { get; } = Key.ToXmlString(false);

    private static RSA LoadKey()
    {
        using var stream = typeof(Tokens).Assembly.GetManifestResourceStream("ServiceStandIn.private-key.pem")
            ?? throw new InvalidOperationException("private-key.pem is not embedded");
        var rsa = RSA.Create();
        rsa.ImportFromPem(new StreamReader(stream).ReadToEnd());
        return rsa;
    }

    /// <summary>Signs any payload; pass another key to make a token whose signature will not check out.</summary>
    public static string Sign(JsonObject payload, RSA? key = null)
    {
        var head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"));
        var body = B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        var sig = (key ?? Key).SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return head + "." + body + "." + B64(sig);
    }

    /// <summary>Checks shape, signature and expiry; on success returns the payload.</summary>
    public static JsonObject? Validate(string? token, out string error)
    {
        error = "";
        var parts = token?.Split('.');
        if (parts is not { Length: 3 }) { error = "The token is not a JWT"; return null; }
        try
        {
            var ok = Key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!ok) { error = "The token signature is invalid"; return null; }
            var payload = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]))!.AsObject();
            var exp = payload["exp"]?.GetValue<long>() ?? 0;
            if (exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) { error = "The token has expired"; return null; }
            return payload;
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException or InvalidOperationException)
        {
            error = "The token could not be read";
            return null;
        }
    }

    private static string B64(byte[] bytes) => Base64Url.EncodeToString(bytes);
}
