/*
 * Offers one command that first closes the open Material Design dialog host and then opens
 * LockScreenView through the Prism dialog service, unless LockScreenViewModel reports that its
 * dialog is already open.
 */
using MaterialDesignThemes.Wpf;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using System.Windows.Controls;
using Serilog;
using solbeto.Model;
using System.ComponentModel.DataAnnotations;

namespace solbeto.ViewModels
{
    public class CreatePassCodeViewModel : BindableBase
    {
        private readonly IRegionManager _regionManager;
        private readonly IDialogService _dialogService;

        public DelegateCommand GotoCreatePassCodeCommand { get; private set; }

        public CreatePassCodeViewModel(IRegionManager regionManager, IDialogService dialogService)
        {
            _regionManager = regionManager;
            _dialogService = dialogService;

            GotoCreatePassCodeCommand = new DelegateCommand(OnGotoCreatePassCode);
        }

        private void OnGotoCreatePassCode()
        {
            // The host dialog is closed, with true as its result, before the lock-screen check, so
            // it closes even when no new dialog is opened.
            DialogHost.CloseDialogCommand.Execute(true, null);
            if (LockScreenViewModel.IsDialogOpen) { return; }

            var data = new DialogParameters();
            _dialogService.ShowDialogSafe("LockScreenView", data, result => { });
        }
    }
}
