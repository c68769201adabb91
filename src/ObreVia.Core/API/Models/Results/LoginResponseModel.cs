namespace ObreVia.Core.API.Models.Results;

/// <summary>
/// Class model used to parse the response from the login request
/// </summary>
internal class LoginResponseModel
{
    /// <summary>
    /// Success
    /// </summary>
    public bool success { get; set; }

    /// <summary>
    /// Metadata
    /// </summary>
    public MetadataModel metadata { get; set; }

    /// <summary>
    /// Payload
    /// </summary>
    public Payload payload { get; set; }

    /// <summary>
    /// Errors
    /// </summary>
    public string[] errors { get; set; } = [];
}

/// <summary>
/// Class model used to parse the metadata from the login request
/// </summary>
public class MetadataModel
{
    /// <summary>
    /// Private key data
    /// </summary>
    public string? privateKeyData { get; set; } = null;

    /// <summary>
    /// Private key security
    /// </summary>    
    public string? privateKeySecurity { get; set; } = null;

    /// <summary>
    /// Public key X
    /// </summary>
    public string? publicKeyX { get; set; } = null;

    /// <summary>
    /// Public key Y
    /// </summary>
    public string? publicKeyY { get; set; } = null;
}

/// <summary>
/// Class model used to parse the payload from the login request
/// </summary>
public class Payload
{
    /// <summary>
    /// User
    /// </summary>
    public User user { get; set; }

    /// <summary>
    /// Is two factor auth
    /// </summary>
    public bool isTwoFactorAuth { get; set; }

    /// <summary>
    /// Is two factor auth enforced
    /// </summary>
    public bool isTwoFactorAuthEnforced { get; set; }
}

/// <summary>
/// Class model used to parse the user from the login request
/// </summary>
public class User
{
    /// <summary>
    /// User inner
    /// </summary>
    public UserInner user { get; set; }

    /// <summary>
    /// Keychains
    /// </summary>
    public List<ObreVia.Core.API.Cryptography.Models.Keychain> keychains { get; set; }
}

/// <summary>
/// Class model used to parse the user inner from the login request
/// </summary>
public class UserInner
{
    /// <summary>
    /// User id
    /// </summary>
    public Guid id { get; set; }

    /// <summary>
    /// Username
    /// </summary>
    public string name { get; set; }

    /// <summary>
    /// Nickname
    /// </summary>
    public string nickname { get; set; }

    /// <summary>
    /// Emails
    /// </summary>
    public List<string> emails { get; set; }

    /// <summary>
    /// Keychain
    /// </summary>
    public string keychain { get; set; }
}
