/*
 * A Prism dialog view model that exposes only a bindable Title with a fixed default and keeps the
 * event aggregator and shops repository handed to its constructor. Its open and close hooks do
 * nothing, and CanCloseDialog returns true, so closing is never blocked.
 */
using System;
using System.Windows;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace solbeto.ViewModels
{
    public class ADialogViewModel : BindableBase, IDialogAware
    {
        private const string DIALOG_HOST = "ADialogViewHost";
        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;
        private const int PACKAGE_SMART = 4;

        public string Title
        {
            get { return _title; }
            // SetProperty stores the value and raises PropertyChanged only when the new title
            // differs from the current one.
            set { SetProperty(ref _title, value, nameof(Title)); }
        }
        private string _title = "ตัวอย่าง";

        public event Action<IDialogResult> RequestClose;

        public ADialogViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;
        }

        #region DialogAware props

        public void OnDialogOpened(IDialogParameters parameters)
        {
        }

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }
        #endregion

    }
}
