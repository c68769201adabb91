/*
 * Holds a filter profile's id, name, order and attribute ids; only the selection flag raises
 * change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ObreVia.Core.API.Models.Results;

namespace ObreVia.UI.ViewModels
{
	public partial class FilterProfileViewModel : ObservableObject, ICaseProfileView
	{
		[ObservableProperty] public bool isSelected;

		public Guid Id { get; set; }
		public string? Name { get; set; }
		public int Order { get; set; }
		public List<Guid> AttributesIds { get; set; } = [];
	}
}
