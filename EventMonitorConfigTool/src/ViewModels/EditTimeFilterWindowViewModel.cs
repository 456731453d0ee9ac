/*
 * Backs a dialog for editing a time filter. The constructor holds a Clone of the passed filter, or
 * a new TimeFilterModel when null, as TimeFilter, and SaveCommand marks the window's DialogResult
 * true before closing it.
 */
using EventMonitorConfigTool.Models;
using EventMonitorConfigTool.Utils;
using GalaSoft.MvvmLight.CommandWpf;
using Pelco.Phoenix.Common.Interfaces;
using Pelco.Phoenix.Common.ViewModel;

namespace EventMonitorConfigTool.ViewModels
{
	internal class EditTimeFilterWindowViewModel : CommonViewModelBase
	{
        #region Fields

        private TimeFilterModel _timeFilter;

		#endregion

		#region Constructor

		/// <summary>
		/// Constructor of View Model.
		/// </summary>
		/// <param name="editTimeFilter">Time filter to edit; a copy is edited.</param>
		public EditTimeFilterWindowViewModel(TimeFilterModel editTimeFilter)
		{
			TimeFilter = editTimeFilter?.Clone() ?? new TimeFilterModel();
			SaveCommand = new RelayCommand<ICloseable>(ExecuteSaveCommand);
		}

		#endregion

		#region Commands

		public RelayCommand<ICloseable> SaveCommand { get; }
				
		public TimeFilterModel TimeFilter
		{
			get => _timeFilter;
			set => Set(ref _timeFilter, value);
		}
		#endregion

		private void ExecuteSaveCommand(ICloseable window)
		{
			// A null window is ignored, so the dialog stays open and DialogResult stays unset.
			if (window == null)
			{
				return;
			}
			// DialogResult is set before Close so the caller sees true when the dialog ends.
			window.DialogResult = true;
			window.Close();
		}

	}
}
