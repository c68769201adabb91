/*
 * A filter input for a single case attribute. Whichever value property suits the attribute's type
 * feeds HasValue, and GetValueAsString reduces the current value to one string. That string is
 * compared with a snapshot taken by SetApplied to raise HasPendingChange. Apply takes the snapshot
 * and then runs the externally supplied SearchCommand. For selection attributes, SearchText
 * narrows Options into FilteredOptions, and the constructor fills that list with every option.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObreVia.Core.API.Models.Results;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ObreVia.UI.ViewModels
{
    public partial class CaseAttributeFilterViewModel : ObservableObject
    {
        public string DisplayName => this.Attribute.DisplayName;

        public CaseAttributeType Type => this.Attribute.Type;

        /// <summary>
        /// Text and case name attributes read StringValue; selection, file format and agency name
        /// attributes read SelectedOption.
        /// </summary>
        public bool IsStringValue => this.Attribute.Type == CaseAttributeType.Text || this.Attribute.Type == CaseAttributeType.CaseName;

        public bool IsSelectionValue => this.Attribute.Type == CaseAttributeType.Selection || this.Attribute.Type == CaseAttributeType.FileFormat || this.Attribute.Type == CaseAttributeType.AgencyName;

        public bool IsCaseLevel => this.Attribute.Level == CaseAttributeLevel.CaseLevel;

        public ICommand SearchCommand { get; set; }

        [ObservableProperty]
        private string? stringValue = default;

        [ObservableProperty]
        private long? numberValue = default;

        [ObservableProperty]
        private DateTime? dateValue = default;

        [ObservableProperty]
        private Guid? userValue = default;

        [ObservableProperty]
        private bool hasValue = default;

        [ObservableProperty]
        private bool hasPendingChange = default;

        /// <summary>
        /// The snapshot makes the current value the baseline, so the change handlers report no
        /// pending change until the value differs from it again.
        /// </summary>
        public void SetApplied()
        {
            this.lastAppliedValues = this.GetValueAsString();
            HasPendingChange = false;
        }
        public CaseAttributeFilterViewModel(CaseAttribute caseAttribute)
        {
            this.Attribute = caseAttribute;
            // A null text passes the whitespace test, so every option is copied into
            // FilteredOptions.
            this.OnSearchTextChanged(null);
        }

        [RelayCommand]
        private void Apply()
        {
            // The snapshot is taken before the search runs, so HasPendingChange is already false
            // while the search executes.
            this.SetApplied();
            SearchCommand?.Execute(null);
        }

        [ObservableProperty]
        private CaseAttributeSelectionValue selectedOption;

        private string? lastAppliedValues = null;

        public List<CaseAttributeSelectionValue> Options { get => this.Attribute.Values; }

        public CaseAttribute Attribute { get; set; }


        partial void OnStringValueChanged(string? value)
        {
            this.HasValue = !string.IsNullOrWhiteSpace(value);
            // HasPendingChange is true when the current value differs from the last applied one.
            // For example, after applying "abc", typing "abcd" sets it true and deleting back to
            // "abc" sets it false. Before any apply the baseline is null, so an empty value counts
            // as unchanged.
            this.HasPendingChange = string.Equals(this.lastAppliedValues, this.GetValueAsString()) == false;
        }

        partial void OnNumberValueChanged(long? value)
        {
            this.HasValue = value.HasValue;
            this.HasPendingChange = string.Equals(this.lastAppliedValues, this.GetValueAsString()) == false;
        }

        partial void OnDateValueChanged(DateTime? value)
        {
            this.HasValue = value.HasValue;
            this.HasPendingChange = string.Equals(this.lastAppliedValues, this.GetValueAsString()) == false;
        }

        partial void OnUserValueChanged(Guid? value)
        {
            this.HasValue = value.HasValue;
            this.HasPendingChange = string.Equals(this.lastAppliedValues, this.GetValueAsString()) == false;
        }

        partial void OnSelectedOptionChanged(CaseAttributeSelectionValue? value)
        {
            this.HasValue = value != null;
            this.HasPendingChange = string.Equals(this.lastAppliedValues, this.GetValueAsString()) == false;
        }

        [RelayCommand]
        private void Clear()
        {
            // Each assignment that actually changes a value runs its change handler, which
            // recomputes HasValue and HasPendingChange.
            this.StringValue = null;
            this.NumberValue = null;
            this.SelectedOption = null;
            this.DateValue = null;
            this.UserValue = null;
        }

        internal string? GetValueAsString()
        {
            // Selection types are identified by the option's Id rather than its display Value.
            // Number, user and date values use their default ToString output, so the result for a
            // date follows the current culture.
            if (this.IsStringValue)
                return this.StringValue;
            else if (this.IsSelectionValue)
                return this.SelectedOption?.Id?.ToString();
            return this.Type switch
            {
                CaseAttributeType.Number => this.NumberValue == null ? null : this.NumberValue.ToString(),
                CaseAttributeType.User => this.UserValue == null ? null : this.UserValue.ToString(),
                CaseAttributeType.Date => this.DateValue == null ? null : this.DateValue.ToString(),
                _ => null
            };
        }

        partial void OnSearchTextChanged(string? value)
        {
            // Options comes straight from Attribute.Values, which may be null. In that case
            // FilteredOptions is left as it is.
            if (Options == null) return;
            // When the text exactly equals the Value of a single option, for example after that
            // option is picked, the list is not narrowed to that one entry.
            if (Options.Count(o => o.Value.Equals(value)) == 1) return;
            // The clear and refill run through the application dispatcher, so the bound collection
            // is changed on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                FilteredOptions.Clear();
                foreach (var option in Options
                .Where(o => string.IsNullOrWhiteSpace(value)
                                  || o.Value.Contains(value, StringComparison.OrdinalIgnoreCase)))
                    FilteredOptions.Add(option);
            });
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !double.TryParse(e.Text, out _);
        }

        public ObservableCollection<CaseAttributeSelectionValue> FilteredOptions { get; } = new();

        [ObservableProperty]
        private string? searchText;
    }
}
