using System.Collections.ObjectModel;
using Prism.Services.Dialogs;
using solbeto.Model;
using solbeto.ViewModels;
using Xunit;

namespace OBLAREX.Tests
{
    public class LayoutSheetTests
    {
        // Deleting one of three layout sheets: the delete button of a sheet that is left is
        // enabled again once the confirmation closes, as two sheets still remain.
        [Fact]
        public void LayoutSheets_DeleteStaysEnabledAfterADelete()
        {
            var vm = new LayoutSheetDialogViewModel();
            vm.OnDialogOpened(new DialogParameters
            {
                { "LayoutSheets", new ObservableCollection<TableLayoutSheet>
                    {
                        new TableLayoutSheet { id = "a", name = "A", order = 0 },
                        new TableLayoutSheet { id = "b", name = "B", order = 1 },
                        new TableLayoutSheet { id = "c", name = "C", order = 2 }
                    }
                }
            });
            var kept = vm.LayoutSheets[1];
            bool canDelete = vm.DeleteSheetCommand.CanExecute(kept);
            vm.DeleteSheetCommand.CanExecuteChanged += (s, e) => canDelete = vm.DeleteSheetCommand.CanExecute(kept);

            vm.DeleteSheetCommand.Execute(vm.LayoutSheets[0]);
            vm.ConfirmDeleteCommand.Execute();

            Assert.Equal(2, vm.LayoutSheets.Count);
            Assert.True(canDelete);
        }
    }
}
