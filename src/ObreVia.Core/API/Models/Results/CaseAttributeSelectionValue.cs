using System;
using System.ComponentModel.DataAnnotations;

namespace ObreVia.Core.API.Models.Results;

/// <summary>
/// Represents the model containing a case attribute selection value
/// </summary>
public class CaseAttributeSelectionValue
{
    /// <summary>
    /// Id of case attribute selection value
    /// </summary>
    public Guid? Id { get; set; }

    /// <summary>
    /// Value
    /// </summary>
    public string Value { get; set; }

    /// <summary>
    /// Order of case attribute selection value
    /// </summary>
    public int Order { get; set; }

    /// <summary>
    /// Id of related case attribute
    /// </summary>
    public Guid CaseAttribute { get; set; }
}
