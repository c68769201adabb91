/*
 * Contract for a named, ordered case profile view with its list of attribute ids.
 */
using ObreVia.Core.API.Models.Requests;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ObreVia.Core.API.Models.Results
{
    public interface ICaseProfileView
    {
        Guid Id { get; set; }
        string Name { get; set; }
        int Order { get; set; }
        List<Guid> AttributesIds { get; set; }
    }
}
