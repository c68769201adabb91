/*
 * Extends a tenant with view state: the chosen filter profile, a filters panel and the tenant's
 * filter profiles.
 */
using ObreVia.Core.API.Models;
using ObreVia.Core.API.Models.Results;

namespace ObreVia.UI.ViewModels
{
    public class TenantViewModel : Tenant
    {
        private List<FilterProfileViewModel>? _filtersProfiles;

		public string SelectedFilterProfile { get; set; } = "all";

		/// <summary>
		/// Built on first read and cached, so later reads return the same list.
		/// </summary>
		public List<FilterProfileViewModel> FiltersProfilesViewModels => _filtersProfiles ??= GetCaseProfileView<FilterProfileViewModel>();

        public FiltersPanelViewModel? FiltersPanelViewModel { get; set; }
	}
}
