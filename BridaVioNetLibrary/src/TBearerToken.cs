using System;
using System.Text.Json.Serialization;


/// <summary>
/// Auth response from the payment gateway; the expiry clock starts when mSetTimeExpiration runs,
/// not when the server issued the token.
/// </summary>
public class TBearerToken
{       
    [JsonPropertyName("token")]
    public string? Token { get; set; }

    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    // Prefer Token, fall back to AccessToken
    [JsonIgnore]
    public string? AuthToken => string.IsNullOrEmpty(Token) ? AccessToken : Token;

    [JsonPropertyName("expires_in")]
    public int? ExpiresInSeconds { get; set; }

    private DateTimeOffset _createdDt;
    private DateTimeOffset _expiresDt;

    public TBearerToken()
    {       
        mSetTimeExpiration();
    }

    /// <summary>
    /// Uses the server's expires_in when positive; otherwise defaults to five minutes. Example:
    /// expires_in 300 gives expiry 300 seconds after this call.
    /// </summary>
    public void mSetTimeExpiration(TimeSpan? defaultTtl = null)
    {
        var ttl = defaultTtl ?? TimeSpan.FromMinutes(5);
        _createdDt = DateTimeOffset.UtcNow;
        if (ExpiresInSeconds.HasValue && ExpiresInSeconds.Value > 0)            
            _expiresDt = _createdDt.AddSeconds(ExpiresInSeconds.Value);
        else
            _expiresDt = _createdDt.Add(ttl);
    }

    /// <summary>
    /// Reports expiry early by the skew, 30 seconds by default, so a 300 second token counts as
    /// expired after 270 seconds.
    /// </summary>
    public bool IsExpired(TimeSpan? skew = null)
    {
        var adjust = skew ?? TimeSpan.FromSeconds(30);
        return DateTimeOffset.UtcNow >= (_expiresDt - adjust);
    }

    public bool IsValid(TimeSpan? skew = null) =>
        !string.IsNullOrEmpty(AuthToken) && !IsExpired(skew);

    public double SecondsRemaining()
    {
        var diff = (_expiresDt - DateTimeOffset.UtcNow).TotalSeconds;
        return diff > 0 ? diff : 0;
    }
}
