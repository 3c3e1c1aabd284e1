/*
 * Holds the replies of an iFood authorization exchange (a user code, then a token) as
 * Newtonsoft.Json targets that accept both camelCase and snake_case keys. Each snake_case key maps
 * to a private property that Newtonsoft reads because of its JsonProperty attribute. That property
 * writes into the public one only while the public value is still blank or zero. When serialized,
 * both key names are written with the same value.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PDV.Core.Application.Services;

/// <summary>
/// Reply to the user-code request: the code to show, the verifier kept for the token step, the
/// verification addresses, the lifetime and the poll interval.
/// </summary>
public sealed class IfoodUserCodeResponse
{
    [JsonProperty("userCode")]
    public string UserCode { get; set; } = string.Empty;

    [JsonProperty("user_code")]
    private string UserCodeLegacy
    {
        get => UserCode;
        // A non-blank value already set from another key is never replaced here. The public setter
        // has no such check, so a camelCase key read later still overwrites.
        set
        {
            if (!string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(UserCode))
                UserCode = value;
        }
    }

    [JsonProperty("codeVerifier")]
    public string CodeVerifier { get; set; } = string.Empty;

    [JsonProperty("code_verifier")]
    private string CodeVerifierLegacy
    {
        get => CodeVerifier;
        set
        {
            if (!string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(CodeVerifier))
                CodeVerifier = value;
        }
    }

    /// <summary>
    /// A second alias for the verifier. Whichever of the three verifier keys first brings a
    /// non-blank value is kept, unless a later "codeVerifier" overwrites it.
    /// </summary>
    [JsonProperty("authorizationCodeVerifier")]
    private string AuthorizationCodeVerifierLegacy
    {
        get => CodeVerifier;
        set
        {
            if (!string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(CodeVerifier))
                CodeVerifier = value;
        }
    }

    [JsonProperty("verificationUrl")]
    public string VerificationUri { get; set; } = string.Empty;

    [JsonProperty("verification_uri")]
    private string VerificationUriLegacy
    {
        get => VerificationUri;
        set
        {
            if (!string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(VerificationUri))
                VerificationUri = value;
        }
    }

    [JsonProperty("verificationUrlComplete")]
    public string VerificationUriComplete { get; set; } = string.Empty;

    [JsonProperty("verification_uri_complete")]
    private string VerificationUriCompleteLegacy
    {
        get => VerificationUriComplete;
        set
        {
            if (!string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(VerificationUriComplete))
                VerificationUriComplete = value;
        }
    }

    [JsonProperty("expiresIn")]
    public int ExpiresInSeconds { get; set; }

    [JsonProperty("expires_in")]
    private int ExpiresInSecondsLegacy
    {
        get => ExpiresInSeconds;
        // Zero counts as unset. For example, "expiresIn": 300 followed by "expires_in": 600 leaves
        // 300.
        set => ExpiresInSeconds = ExpiresInSeconds == 0 ? value : ExpiresInSeconds;
    }

    [JsonProperty("interval")]
    public int IntervalSeconds { get; set; }
}

/// <summary>
/// Token reply; the access token, refresh token and lifetime follow the same first-non-blank rule.
/// </summary>
public sealed class IfoodTokenResponse
{
    [JsonProperty("accessToken")]
    public string AccessToken { get; set; } = "";

    [JsonProperty("access_token")]
    private string AccessTokenLegacy
    {
        get => AccessToken;
        set
        {
            if (!string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(AccessToken))
                AccessToken = value;
        }
    }

    [JsonProperty("refreshToken")]
    public string? RefreshToken { get; set; }

    [JsonProperty("refresh_token")]
    private string? RefreshTokenLegacy
    {
        get => RefreshToken;
        set
        {
            if (!string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(RefreshToken))
                RefreshToken = value;
        }
    }

    [JsonProperty("expiresIn")]
    public int ExpiresInSeconds { get; set; }

    [JsonProperty("expires_in")]
    private int ExpiresInSecondsLegacy
    {
        get => ExpiresInSeconds;
        set => ExpiresInSeconds = ExpiresInSeconds == 0 ? value : ExpiresInSeconds;
    }

    [JsonProperty("tokenType")]
    public string TokenType { get; set; } = "Bearer";

    [JsonProperty("token_type")]
    private string TokenTypeLegacy
    {
        get => TokenType;
        set
        {
            // The default "Bearer" counts as unset, so "token_type": "bearer" replaces it. Any
            // value, even a blank one, is taken while TokenType is blank or "Bearer".
            if (string.IsNullOrWhiteSpace(TokenType) || TokenType == "Bearer")
                TokenType = value;
        }
    }

    /// <summary>
    /// Has no attribute and nothing here derives it from ExpiresInSeconds. It is filled only from a
    /// key matching its own name, or by whoever assigns it.
    /// </summary>
    public DateTimeOffset ExpiresAtUtc { get; set; }
}
