namespace ObreVia.Core.API.Models.Results;

/// <summary>
/// Class model used to parse the response from the login request
/// </summary>
public class LoginResult
{
    /// <summary>
    /// Success
    /// </summary>
    public bool Success { get; set; }
        
    /// <summary>
    /// TFA required
    /// </summary>
    public bool TFARequired { get; set; }

    /// <summary>
    /// New TFA key
    /// </summary>
    public string NewTFAKey { get; set; }

    /// <summary>
    /// Error message
    /// </summary>
    public string ErrorMessage { get; set; }
}
