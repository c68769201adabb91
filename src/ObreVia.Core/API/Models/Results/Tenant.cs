using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System;
using System.Collections.Generic;
using ObreVia.Core.API.Cryptography.Models;

namespace ObreVia.Core.API.Models.Results;

/// <summary>
/// Class model used to represent a tenant
/// </summary>
public class Tenant
{
    /// <summary>
    /// Tenant identifier
    /// </summary>
    [Key]
    public Guid Id { get; set; }

    /// <summary>
    /// Tenant name
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Key data security
    /// </summary>
    public string KeyDataSecurity { get; set; }

    /// <summary>
    /// Keychain
    /// </summary>
    public Keychain Keychain { get; set; }

    /// <summary>
    /// Granter
    /// </summary>
    public Guid? Granter { get; set; }

    /// <summary>
    /// Case view profiles as JSON
    /// </summary>
    public string CaseViewProfiles { get; set; }

    /// <summary>
    /// Content key
    /// </summary>
    internal byte[] ContentKey { get; set; }

    /// <summary>
    /// Anonymous private key
    /// </summary>
    internal string AnonymousPrivateKey { get; set; }

    /// <summary>
    /// Anonymous key data
    /// </summary>
    public MetadataModel AnonymousKeyData { get; set; }

    /// <summary>
    /// Case attribute models
    /// </summary>
    public List<CaseAttribute> CaseAttributeModels { get; set; }

    /// <summary>
    /// Parses the case view profiles; returns an empty list when missing or invalid
    /// </summary>
    /// <typeparam name="T">Type of value that implements ICaseProfileView</typeparam>
    public List<T> GetCaseProfileView<T>() where T : ICaseProfileView
    {
        // No stored profiles gives an empty list, never null.
        if (string.IsNullOrEmpty(CaseViewProfiles))
            return new List<T>();
        // Any parse failure is swallowed, so malformed JSON also returns an empty list. T must be
        // a concrete type Newtonsoft.Json can construct, such as CaseProfileView. Passing the
        // interface itself fails here and falls back to the empty list.
        try
        {
            // Expects an object whose CaseProfilesView property holds the list. A JSON null
            // literal or an explicit null list also gives an empty list.
            return JsonConvert.DeserializeObject<CaseViewProfilesCollection<T>>(CaseViewProfiles)?.CaseProfilesView ?? new List<T>();
        }
        catch
        {
            // Every path returns a new list, so changing the result never affects
            // CaseViewProfiles.
            return new List<T>();
        }
    }

    /// <summary>
    /// Case level attributes
    /// </summary>
    public Guid[] CaseLevelAttributes { get; set; } = [];

    /// <summary>
    /// Content level attributes
    /// </summary>
    public Guid[] ContentLevelAttributes { get; set; } = [];

    /// <summary>
    /// User groups
    /// </summary>
    public Guid[] UserGroups { get; set; } = [];

    /// <summary>
    /// CSI users
    /// </summary>
    public CsiUser[] CsiUsers { get; set; } = [];
}

/// <summary>
/// Class model used to parse the response from the tenants request
/// </summary>
internal class TenantsRequestResponse<T> where T : Tenant
{
    /// <summary>
    /// Tenant collection
    /// </summary>
    public T[] Tenants { get; set; }

    /// <summary>
    /// Unlike Tenant's array properties, Tenants and these arrays have no initializer. They stay
    /// null when the response omits them.
    /// </summary>
    public UserGroupViewModel[] UserGroups { get; set; }

    /// <summary>
    /// Each attribute carries its own Tenant id, which is how it maps back to an entry in Tenants.
    /// </summary>
    public CaseAttribute[] CaseAttributes { get; set; }

    /// <summary>
    /// Each value links to its attribute through the CaseAttribute field, matching that attribute's
    /// Id.
    /// </summary>
    public CaseAttributeSelectionValue[] CaseAttributeSelectionValues { get; set; }
}

/// <summary>
/// Represents the model containing a user group
/// </summary>
public class UserGroupViewModel
{
    /// <summary>
    /// Id of user group
    /// </summary>
    public Guid? Id { get; set; }

    /// <summary>
    /// Id of tenant
    /// </summary>
    public Guid Tenant { get; set; }

    /// <summary>
    /// Name of user group
    /// </summary>
    public string Name { get; set; }

}
/// <summary>
/// Class model used to parse the response from the case_view_profiles field
/// </summary>
/// <typeparam name="T">Type of value that implements ICaseProfileView</typeparam>
public class CaseViewProfilesCollection<T> where T : ICaseProfileView
{
    /// <summary>
    /// List of case profile views
    /// </summary>
    public List<T> CaseProfilesView { get; set; } = new List<T>();
}
/// <summary>
/// Class model used to parse the profiles from the case_view_profiles field
/// </summary>
public class CaseProfileView : ICaseProfileView
{
    /// <summary>
    /// Id of case profile view
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// Name of case profile view
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// List of attribute ids
    /// </summary>
    public List<Guid> AttributesIds { get; set; } = new List<Guid>();
    /// <summary>
    /// Order of case profile view
    /// </summary>
    public int Order { get; set; }
}
/// <summary>
/// Class model used to parse the user group from the user group request
/// </summary>
public class UserGroup
{
    /// <summary>
    /// User group Id
    /// </summary>
    public Guid? Id { get; set; }

    /// <summary>
    /// Tenant Id
    /// </summary>
    public Guid Tenant { get; set; }

    /// <summary>
    /// Name
    /// </summary>
    public string Name { get; set; }
}

/// <summary>
/// Class model used to parse the response from the user groups request
/// </summary>
internal class UserGroupResponse
{
    /// <summary>
    /// UserGroups collection
    /// </summary>
    public List<UserGroup> UserGroups { get; set; } = [];
}

/// <summary>
/// Class model used to parse the response from the user settings request
/// </summary>
internal class UserSettingsResponse
{
    /// <summary>
    /// User settings
    /// </summary>
    public UserSettings UserSetting { get; set; }
}
