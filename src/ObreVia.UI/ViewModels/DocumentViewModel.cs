/*
 * Wraps one document or folder record for the UI grid. It copies the record's fields from an
 * IDocumentDownload and derives display values such as the date text, the size, the media icon and
 * the case-attribute text. It also works out what the current user may do with the item. The
 * attribute text is built lazily from CaseAttributeValues, keeping only attributes listed in the
 * tenant's filter panel, and stays cached until RefreshAttributesValues clears it and raises
 * change notifications. TenantModel must be set before either attribute property is read, because
 * both dereference it.
 */
#nullable enable

using CommunityToolkit.Mvvm.ComponentModel;
using ObreVia.Core.API;
using ObreVia.Core.API.Models.Interfaces;
using ObreVia.Core.API.Models.Requests;
using ObreVia.Core.API.Models.Results;
using ObreVia.UI.Helpers;

namespace ObreVia.UI.ViewModels
{
    public partial class DocumentViewModel : ObservableObject, IDocumentDownload, IDocumentUpload
    {

        /// <summary>
        /// The toolkit's source generator turns this field into an observable IsSelectedRow
        /// property that raises change notifications.
        /// </summary>
        [ObservableProperty]
        private bool isSelectedRow = false;

        public bool IsFolder => Type == DocumentTypeEnum.folder;
        /// <summary>
        /// Dates from the current UTC year omit the year ("MMM dd"); older dates add it ("MMM dd
        /// yyyy"); a missing date gives an empty string.
        /// </summary>
        public string DateFormatted => UploadDate == null ? string.Empty : UploadDate.Value.ToString(UploadDate.Value.Year == DateTime.UtcNow.Year ? "MMM dd" : "MMM dd yyyy");
        /// <summary>
        /// Folders report a null size, so the grid leaves the size cell empty for them.
        /// </summary>
        public long? FileSize => !IsFolder ? Size : null;
        public TenantViewModel? TenantModel { get; set; }

        private Dictionary<string, string>? _caseAttributesValuesDictionary;
        public Dictionary<string, string> CaseAttributesValuesDictionary
        {
            get
            {
                // The cached result is reused until RefreshAttributesValues resets the field to
                // null.
                if (_caseAttributesValuesDictionary != null) return _caseAttributesValuesDictionary;

                // Case folders show case-level values and other documents show content-level
                // values, in both cases only for attributes present in FiltersView; the case name
                // is skipped because the row already shows the name.
                var caseAttributesToDisplay = CaseAttributeValues
                    .Where(_ => _.Level == (IsCaseFolder ? CaseAttributeLevel.CaseLevel : CaseAttributeLevel.ContentLevel)
                        && TenantModel.FiltersPanelViewModel.FiltersView.Any(fw => fw.Attribute.Id == _.Attribute));

                return _caseAttributesValuesDictionary = AttributeValuesToString(caseAttributesToDisplay, true);
            }
        }

        private string? _nameForNavPanel;
        public string? NameForNavigation
        {
            get
            {
                // Items that are not case folders always show their plain Name, and nothing is
                // cached for them.
                if (!IsCaseFolder) return Name;
                if (_nameForNavPanel != null) return _nameForNavPanel;

                var caseAttributesToDisplay = CaseAttributeValues
                    .Where(_ => _.Level == CaseAttributeLevel.CaseLevel
                        && TenantModel.FiltersPanelViewModel.FiltersView.Any(fw => fw.Attribute.Id == _.Attribute));

                var caseFolderAttributesDictionary = AttributeValuesToString(caseAttributesToDisplay, false);

                // Values are joined in attribute Order, so the values "A" and "B" become "A | B";
                // if no value survives, the navigation falls back to Name.
                string fileName = String.Join(" | ", caseFolderAttributesDictionary.Values);
                return _nameForNavPanel = String.IsNullOrWhiteSpace(fileName) ? Name : fileName;
            }
        }

        /// <summary>
        /// Clears both caches and then raises the change notifications, so bindings re-read the
        /// properties and rebuild the text from the current values and tenant model.
        /// </summary>
        public void RefreshAttributesValues()
        {
            _caseAttributesValuesDictionary = null;
            _nameForNavPanel = null;

            base.OnPropertyChanged(nameof(NameForNavigation));
            base.OnPropertyChanged(nameof(CaseAttributesValuesDictionary));
        }

        /// <summary>
        /// Keys are display names, so two attributes with the same DisplayName keep only the later
        /// value in Order. Values whose attribute is missing from the tenant model are dropped.
        /// With skipCaseName set, the CaseName value is left out, because the grid already shows
        /// the name.
        /// </summary>
        private Dictionary<string, string> AttributeValuesToString(IEnumerable<CaseAttributeValue> attributes, bool skipCaseName = false)
        {
            var dictionary = new Dictionary<string, string>();

            // Pairs each value with the tenant's attribute model of the same Id, drops values
            // without a model, and sorts by the model's Order, so later entries win on a shared
            // DisplayName.
            foreach( var combo in 
                attributes.Select(_ => new { cav = _, attr = TenantModel.CaseAttributeModels.FirstOrDefault(ca => ca.Id == _.Attribute) })
                          .Where(_ => _.attr != null)
                          .OrderBy(_ => _.attr.Order))
            {
                if (combo.cav.Type == CaseAttributeType.CaseName && skipCaseName) continue;

                var caseAttributeValue = combo.cav;

                // Each typed case stores a non-blank value and moves on to the next attribute;
                // blank or null values are skipped without adding a key.
                switch (caseAttributeValue.Type)
                {
                    case CaseAttributeType.Text:
                    case CaseAttributeType.CaseName:
                        if (String.IsNullOrWhiteSpace(caseAttributeValue.StringValue)) continue;
                        dictionary[combo.attr.DisplayName] = caseAttributeValue.StringValue;
                        continue;

                    case CaseAttributeType.Number:
                        if (caseAttributeValue.NumberValue == null) continue;
                        dictionary[combo.attr.DisplayName] = caseAttributeValue.NumberValue.Value.ToString();
                        continue;

                    case CaseAttributeType.Date:
                        if (caseAttributeValue.DateValue == null) continue;
                        // Dates use the fixed day/month/year pattern, unlike DateFormatted's
                        // month-name format.
                        dictionary[combo.attr.DisplayName] = caseAttributeValue.DateValue.Value.ToString("dd/MM/yyyy");
                        continue;

                    case CaseAttributeType.User:
                        if (caseAttributeValue.UserValue == null) continue;
                        // User values are resolved to that user's Nickname through
                        // TenantModel.CsiUsers; an unknown user or a blank nickname adds nothing.
                        var user = TenantModel.CsiUsers.FirstOrDefault(_ => _.Id == caseAttributeValue.UserValue.Value);

                        if (user == null || String.IsNullOrWhiteSpace(user.Nickname)) continue;
                        dictionary[combo.attr.DisplayName] = user.Nickname;
                        continue;
                }

                // Only types not handled by the switch reach this point; their selection-list id
                // is resolved to the matching option's text in the attribute model's Values.
                if(caseAttributeValue.SelectionListValue != null)
                {
                    var val = combo.attr?.Values?.FirstOrDefault(_ => _.Id == caseAttributeValue.SelectionListValue.Value)?.Value;
                    if (!String.IsNullOrWhiteSpace(val))
                        dictionary[combo.attr.DisplayName] = val;
                }
            }

            return dictionary;
        }

        #region IDocumentDownload
        public Virtual_ID Id { get; set; }
        public DateTime LastTouch { get; set; }
        public bool IsVirtual { get; set; }
        public bool IsCaseFolder { get; set; }
        public Guid Owner { get; set; }
        /// <summary>
        /// Both lists start empty for the parameterless constructor; the copying constructor
        /// replaces them with the source's own instances.
        /// </summary>
        public List<Guid> ViewedByUsers { get; set; } = new List<Guid>();
        public List<Guid> DownloadedByUsers { get; set; } = new List<Guid>();
        #endregion

        #region IDocumentUpload
        public Guid Tenant { get; set; }
        public Virtual_ID Folder { get; set; }
        public Guid? PhysicalDocument { get; set; }
        public DocumentTypeEnum Type { get; set; }
        public long? Size { get; set; }
        public string? Name { get; set; }
        public string? MimeType { get; set; }
        public DateTime? UploadDate { get; set; }
        public string? Metadata { get; set; }
        public CaseAttributeValue[] CaseAttributeValues { get; set; } = Array.Empty<CaseAttributeValue>();
        public SharedPermissionsViewModel[] SharedPermissions { get; set; } = Array.Empty<SharedPermissionsViewModel>();

        #endregion

        #region Temporary fields
        public bool CanDownload { get; set; }
        public bool CanUploadToFolder { get; set; }
        public bool IsGoBackRow { get; set; }

        private MediaFileInfo? mediaInfo;
        /// <summary>
        /// The media processor is looked up once, from Name, on first access; later changes to Name
        /// do not refresh MediaInfo, IconName or IconColor.
        /// </summary>
        public MediaFileInfo MediaInfo => mediaInfo ?? (mediaInfo = MediaViewSupported.GetMediaProcessor(Name));
        public String IconName => MediaInfo.IconName;
        public System.Windows.Media.Brush IconColor => MediaInfo.IconColor;
        #endregion



        /// <summary>
        /// The owner may always download and may upload only into folders. Anyone else gets a right
        /// only if a shared permission both grants it through its role and names one of
        /// myUserGroups. A virtual folder never allows upload for non-owners. For non-folders that
        /// the user does not own, CanUploadToFolder keeps its previous value.
        /// </summary>
        public void SetRightsFlags(ApiClient apiClient, List<UserGroup> myUserGroups)
        {
            if (apiClient.IsCurrentUser(this.Owner))
            {
                this.CanDownload = true;
                this.CanUploadToFolder = this.Type == DocumentTypeEnum.folder;
                return;
            }
            this.CanDownload = SharedPermissions.Any(_ => DocumentUserRoleService
                            .GetDocumentUserRole(_.DocumentUserRole)
                            .CanDownload &&
                            myUserGroups.Any(mug => mug.Id == _.UserGroup));

            if (this.Type == DocumentTypeEnum.folder)
                this.CanUploadToFolder = !this.IsVirtual && SharedPermissions.Any(_ => DocumentUserRoleService
                            .GetDocumentUserRole(_.DocumentUserRole)
                            .CanUploadToFolder &&
                            myUserGroups.Any(mug => mug.Id == _.UserGroup));
        }

        public DocumentViewModel() { }

        /// <summary>
        /// Copies every interface member by assignment, so the lists and arrays are shared with the
        /// source rather than cloned.
        /// </summary>
        public DocumentViewModel(IDocumentDownload documentDownload)
        {
            this.Id = documentDownload.Id;
            this.LastTouch = documentDownload.LastTouch;
            this.IsVirtual = documentDownload.IsVirtual;
            this.IsCaseFolder = documentDownload.IsCaseFolder;
            this.Owner = documentDownload.Owner;
            this.ViewedByUsers = documentDownload.ViewedByUsers;
            this.DownloadedByUsers = documentDownload.DownloadedByUsers;

            this.Tenant = documentDownload.Tenant;
            this.Folder = documentDownload.Folder;
            this.PhysicalDocument = documentDownload.PhysicalDocument;
            this.Type = documentDownload.Type;
            this.Size = documentDownload.Size;
            this.Name = documentDownload.Name;
            this.MimeType = documentDownload.MimeType;
            this.UploadDate = documentDownload.UploadDate;
            this.Metadata = documentDownload.Metadata;
            this.CaseAttributeValues = documentDownload.CaseAttributeValues;
            this.SharedPermissions = documentDownload.SharedPermissions;
        }

    }
}
