using System.ComponentModel.DataAnnotations;

namespace ObreVia.Core.API.Models.Results;

/// <summary>
/// Class model used to parse the response from the case attributes
/// </summary>
public class CaseAttributesResponse
{
    /// <summary>
    /// CaseAttributes collection
    /// </summary>
    public CaseAttribute[] CaseAttributes { get; set; } = [];
}
