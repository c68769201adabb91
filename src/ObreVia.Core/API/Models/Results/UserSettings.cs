/*
 * User profile data whose FrontEndSetting holds JSON text that FESettings parses on first read and
 * caches as a FrontEndSettings object.
 */
using Newtonsoft.Json;
using System;

namespace ObreVia.Core.API.Models.Results
{
    public class UserSettings
    {
        public Guid Id { get; set; }
        public string PhotoUrl { get; set; }
        public string PhotoSecurity { get; set; }
        public string IconUrl { get; set; }
        public string IconSecurity { get; set; }
        public string FrontEndSetting { get; set; }
        public string FullName { get; set; }
        public bool ShowRemoved { get; set; }
        /// <summary>
        /// Once filled, this cache is returned as it is, so later changes to FrontEndSetting are
        /// not seen.
        /// </summary>
        FrontEndSettings _settings;
        public FrontEndSettings FESettings
        {
            get
            {
                if (_settings != null)
                    return _settings;
                try
                {
                    // Null text, invalid JSON or a JSON null all end with an empty
                    // FrontEndSettings, because the exception is swallowed and the null case falls
                    // through to the line below.
                    _settings = JsonConvert.DeserializeObject<FrontEndSettings>(FrontEndSetting);
                }
                catch { }
                return _settings ?? (_settings = new FrontEndSettings());
            }
        }
    }
}
