/*
 * Request body whose Extension, Key and Token are marked Required for data-annotation validation;
 * Version is "v3" unless set.
 */
using ObreVia.Core.API.Models.Results;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace ObreVia.Core.API.Models.Requests
{
    class MediaModelRequest
    {
        public MediaModelRequest() { }

        public string Version { get; set; } = "v3";

        [Required]
        public string Extension { get; set; }

        [Required]
        public string Key { get; set; }

        [Required]
        public string Token { get; set; }
    }
}
