using System;

namespace ObreVia.Core.API.Models.Results;

/// <summary>
/// Class model used to parse the response from the CSI users request
/// </summary>
internal class CsiUsersResponse<T> where T : CsiUser
{
    /// <summary>
    /// CsiUsers collection
    /// </summary>
    public T[] CsiUsers { get; set; } = [];
}

/// <summary>
/// Class model used to parse a CSI user
/// </summary>
public class CsiUser
{
    /// <summary>
    /// User identifier
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// User nickname
    /// </summary>
    public string Nickname { get; set; }

    /// <summary>
    /// User name
    /// </summary>
    public string Name { get; set; }
}
