/*
 * Front-end settings parsed by UserSettings.FESettings; the dictionary starts empty rather than
 * null.
 */
using System;
using System.Collections.Generic;

namespace ObreVia.Core.API.Models.Results
{
    public class FrontEndSettings
    {
        public Guid? caseTenantId { get; set; }
        public Dictionary<Guid, string> caseViewProfileStructure { get; set; } = new Dictionary<Guid, string>();

    }
}
