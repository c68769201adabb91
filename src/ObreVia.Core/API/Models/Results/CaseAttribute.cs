using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ObreVia.Core.API.Models.Results;

/// <summary>
/// Represents the model containing case attribute information
/// </summary>
public class CaseAttribute
{
    /// <summary>
    /// Id of case attribute
    /// </summary>
    public Guid? Id { get; set; }

    /// <summary>
    /// Id of tenant
    /// </summary>
    [Required]
    public Guid Tenant { get; set; }

    /// <summary>
    /// Display name of case attribute
    /// </summary>
    [Required]
    public string DisplayName { get; set; }

    /// <summary>
    /// Type of  case attribute
    /// </summary>
    [Required]
    public CaseAttributeType Type { get; set; }

    /// <summary>
    /// Level of case attribute
    /// </summary>
    [Required]
    public CaseAttributeLevel Level { get; set; }

    /// <summary>
    /// Is required
    /// </summary>
    [Required]
    public bool IsRequired { get; set; }

    /// <summary>
    /// Include to email
    /// </summary>
    public bool IncludeToEmail { get; set; }

    /// <summary>
    /// Order of case attribute
    /// </summary>
    [Required]
    public int Order { get; set; }

    /// <summary>
    /// Only aplicable for case attributes of Case-selection type
    /// </summary>
    public List<Guid> SelectionValues { get; set; } = new List<Guid>();

    /// <summary>
    /// Show as a case name attribute; in this case only text or number can be used
    /// </summary>
    public bool IsCaseName { get; set; }

    /// <summary>
    /// List containing the available values for a case attribute, 
    /// which may be its Id from the backend or just a string not associated to anything as the CaseAttributeSelectionValue is
    /// created on the fly by the frontend.
    /// </summary>
    public List<CaseAttributeSelectionValue> Values { get; set; } = new List<CaseAttributeSelectionValue>();
}
