/*
 * These tests run the custom situation dialog and the property dialog view models through
 * SaveCommand with one TestWindow each. A refused save sets an error text and leaves that window
 * open, so the same window is reused for the next try. A good save closes it with DialogResult
 * true.
 */
using EventMonitorConfigTool.Models;
using EventMonitorConfigTool.ViewModels;
using Xunit;

namespace EventMonitorConfigTool.Tests
{
    /// <summary>
    /// The alarm and subscription dialogs' view models do not load under Mono: the first has a
    /// RelayCommand of RoutedEventArgs, the second builds a ListCollectionView (WPF types).
    /// </summary>
    public class DialogTests
    {
        [Fact]
        public void CustomSituationDialogRejectsABadOrTakenTypeAndSavesAGoodOne()
        {
            var settings = TestSupport.UseServices();
            // The stored type carries the full "external/" prefix, while the dialog below is given
            // only the part after it.
            settings.CustomSituationList.Add(new CustomSituationModel("Taken", "external/ems/taken"));
            var dialog = new AddOrEditCustomSituationWindowViewModel();
            var window = new TestWindow();

            dialog.SituationName = "DoorOpen";
            dialog.SituationType = "ems/taken";
            dialog.SaveCommand.Execute(window);
            Assert.Equal("This situation type is already in use.", dialog.ErrorText);

            // Two "/" in the entered part are refused, so the part typed in may hold only one
            // separator.
            dialog.SituationType = "ems/door/open";
            dialog.SaveCommand.Execute(window);
            Assert.Equal("The situation type may only contain one separator (/).", dialog.ErrorText);
            Assert.False(window.IsClosed);

            dialog.SituationType = "ems/door_open";
            // Choosing the banner option instead of none sets both Notify and DisplayBanner, as
            // the final assert checks.
            dialog.IsNoneSelected = false;
            dialog.IsBannerSelected = true;
            dialog.SaveCommand.Execute(window);
            Assert.True(window.IsClosed);
            Assert.True(window.DialogResult);
            Assert.Equal("external/ems/door_open", dialog.Situation.SituationType);
            Assert.Equal("DoorOpen", dialog.Situation.Name);
            Assert.True(dialog.Situation.Notify && dialog.Situation.DisplayBanner);
        }

        [Fact]
        public void PropertyDialogRejectsEmptyFieldsAndSavesFilledOnes()
        {
            var dialog = new AddOrEditPropertyWindowViewModel();
            var window = new TestWindow();

            // One empty save reports both the key and the value errors at once, not just the
            // first.
            dialog.SaveCommand.Execute(window);
            Assert.Equal("The Key can not be empty.", dialog.KeyErrorText);
            Assert.Equal("The Value can not be empty.", dialog.ValueErrorText);
            Assert.False(window.IsClosed);

            dialog.PropertyKey = "zone";
            dialog.PropertyValue = "lobby";
            dialog.SaveCommand.Execute(window);
            Assert.True(window.IsClosed);
            Assert.True(window.DialogResult);
        }
    }
}
