using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace ObreVia.Core.API.Models.Results;

/// <summary>
/// Represents the model containing the response for Case Attribute Selection Value endpoint calls
/// </summary>
public class CaseAttributeSelectionValueResponse
{
    /// <summary>
    /// Case Attribute Selection Value
    /// </summary>
    public CaseAttributeSelectionValue CaseAttributeSelectionValue { get; set; }
}
