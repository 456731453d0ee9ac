/*
 * Lets the user pick one situation type from the configured custom situations, narrowed by a
 * category index and a name search. The constructor records the incoming type as both original and
 * selected, places it first in the list when the settings lack it, then appends the settings'
 * custom situations and wraps them in a filtered view. Changing the category or search text
 * re-runs the filter on that view. Save is enabled only once the selection's type differs from the
 * original. Running it closes the window passed as the command parameter with a positive dialog
 * result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using EventMonitorConfigTool.Models;
using EventMonitorConfigTool.Services.Settings;
using EventMonitorConfigTool.Utils;
using GalaSoft.MvvmLight.CommandWpf;
using CommonServiceLocator;
using Pelco.Phoenix.Common.Collections;
using Pelco.Phoenix.Common.Interfaces;
using Pelco.Phoenix.Common.ViewModel;
using Constants = EventMonitorConfigTool.Utils.Constants;

namespace EventMonitorConfigTool.ViewModels
{
    class EditAlarmSituationTypeWindowViewModel : CommonViewModelBase
    {
        #region Accessors
        public ICommand SaveCommand { get; }

        /// <summary>
        /// Entries are keyed by SituationType, so that value identifies an entry in the list.
        /// </summary>
        public ObservableKeyedList<string, CustomSituationModel> MasterList { get; } = new ObservableKeyedList<string, CustomSituationModel>(situation => situation.SituationType);

        public static ISettingsService SettingsService => ServiceLocator.Current.GetInstance<ISettingsService>();

        CustomSituationModel _originalSituation;
        private int _selectedSituationCategoriesTypeIndex;
        private string _filterText = string.Empty;
        private CustomSituationModel _selectedSituation;

        public int SelectedSituationCategoriesTypeIndex
        {
            get => _selectedSituationCategoriesTypeIndex;
            set
            {
                // Set returns true only when the index actually changed, so the view is refreshed
                // only then; live filtering is off, so without the refresh the view would keep the
                // old filter result.
                if (Set(ref _selectedSituationCategoriesTypeIndex, value))
                    SituationsView.Refresh();
            }
        }

        public CustomSituationModel SelectedSituation
        {
            get => _selectedSituation;
            set => Set(ref _selectedSituation, value);
        }

        public CustomSituationModel OriginalSituation
        {
            get => _originalSituation;
            set => Set(ref _originalSituation, value);
        }

        public ICollectionView SituationsView { get; }

        public string FilterText
        {
            get => _filterText;
            set
            {
                // Unlike the category index, the view is refreshed on every assignment, even when
                // the text is unchanged.
                Set(ref _filterText, value);
                SituationsView.Refresh();
            }
        }


        public string AlarmName { get; set; }

        #endregion


        public EditAlarmSituationTypeWindowViewModel(string selectedType, string alarmName)
        {
            AlarmName = alarmName;

            // With no incoming type, both original and selected stay null, so Save remains
            // disabled until the user picks an entry.
            if (!string.IsNullOrEmpty(selectedType))
            {
                OriginalSituation = new CustomSituationModel(string.Empty, selectedType);
                // A second instance with the same type as the original, so Save starts disabled
                // until the user picks a different type.
                SelectedSituation = new CustomSituationModel(string.Empty, selectedType);
            }

            // Add the selected situation type if it is not in the custom situation list
            if (SettingsService.CustomSituationList.All(sit => sit.SituationType != selectedType) &&
                !string.IsNullOrEmpty(selectedType))
                MasterList.Add(new CustomSituationModel(string.Empty, selectedType));

            // Appended after the possible extra entry, so an incoming type missing from the
            // settings shows first in the list.
            MasterList.AddRange(SettingsService.CustomSituationList);
            // Live filtering is off, so OnFilter runs only when the view is created or Refresh is
            // called, which is why both filter setters call Refresh.
            SituationsView = new ListCollectionView(MasterList) { IsLiveFiltering = false, Filter = OnFilter };
            SaveCommand = new RelayCommand<object>(ExecuteSaveCommand, CanExecuteSaveCommand);
        }

        /// <summary>
        ///  This selects the item in puts event from the input
        /// </summary>
        /// <param name="selectedSituation"></param>
        public void SetInitialSelection(SituationModel selectedSituation)
        {
           // Searches the filtered view rather than MasterList, so an entry hidden by the current
           // filter is not found and the selection becomes null; selectedSituation must not be
           // null.
           var result =  SituationsView.Cast<CustomSituationModel>()
                  .Where(situation => situation.SituationType == selectedSituation.Type);

           _originalSituation = result .FirstOrDefault();
          SelectedSituation = _originalSituation;
        }

        private bool CanExecuteSaveCommand(object window)
        {
            // Example: original "A" and selected "B" enables Save, and selecting "A" again
            // disables it; with no original, any selection whose type is not empty enables it.
            return SelectedSituation != null &&
                   SelectedSituation.SituationType != (OriginalSituation?.SituationType ?? string.Empty);
        }

        private void ExecuteSaveCommand(object window)
        {
            // Setting DialogResult before Close lets the code that opened the dialog see it was
            // accepted; a parameter that is not ICloseable leaves the window open.
            if (window is ICloseable closeable)
            {
                closeable.DialogResult = true;
                closeable.Close();
            }
        }

        private bool OnFilter(object item)
        {
            if (!(item is CustomSituationModel situation))
                return true;

            var matches = true;

            // Index 0 means all categories; any other index is compared, as a position in
            // SituationTypesFiltering, against the situation's Type.
            if (SelectedSituationCategoriesTypeIndex != 0)
                matches = Equals(situation.Type, Constants.SituationTypesFiltering[SelectedSituationCategoriesTypeIndex]);

            if (!string.IsNullOrEmpty(FilterText))
                matches = matches && situation.Name.IndexOf(_filterText, StringComparison.CurrentCultureIgnoreCase) >= 0;

            return matches;
        }
    }
}
