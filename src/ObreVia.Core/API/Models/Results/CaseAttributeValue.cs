using System;
using System.ComponentModel.DataAnnotations;

namespace ObreVia.Core.API.Models.Results;
/// <summary>
/// Model containing case attribute value
/// </summary>
public class CaseAttributeValue
{
    /// <summary>
    /// Id of case attribute value
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// Case attribute
    /// </summary>
    [Required]
    public Guid Attribute { get; set; }

    /// <summary>
    /// Type
    /// </summary>
    public CaseAttributeType? Type { get; set; }

    /// <summary>
    /// Level
    /// </summary>
    public CaseAttributeLevel? Level { get; set; }

    /// <summary>
    /// Number value
    /// </summary>
    public long? NumberValue { get; set; }

    /// <summary>
    /// String value
    /// </summary>
    [MaxLength(2000)]
    public string StringValue { get; set; }

    /// <summary>
    /// User value
    /// </summary>
    public Guid? UserValue { get; set; }

    /// <summary>
    /// Date value
    /// </summary>
    public DateTime? DateValue { get; set; }

    /// <summary>
    /// Selection list value
    /// </summary>
    public Guid? SelectionListValue { get; set; }

    /// <summary>
    /// IsCaseName
    /// </summary>
    public bool? IsCaseName { get; set; }
}
