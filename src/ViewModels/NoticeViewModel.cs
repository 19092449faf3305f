/*
 * Shows a list of notices one at a time with previous and next paging. OnDialogOpened reads the
 * "Notices" list and the "isOwner" flag from the dialog parameters, shows the first notice and
 * sets the paging flags. The previous and next commands then move currentIndex, keep PageNumber
 * one ahead of it as a 1-based page, and recompute CanPrevious and CanNext, which the commands'
 * CanExecute delegates return. Both close paths end the dialog with Cancel; NotShowMsgAgainCommand
 * first asks the repository to mark the shown notice.
 */
using solbeto.Helper;
using solbeto.Model;
using solbeto.Extensions;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace solbeto.ViewModels
{
    public class NoticeViewModel : BindableBase, IDialogAware
    {
        private readonly IShopsRepository _repository;

        #region basic property

        private string _title = "";
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                SetProperty(ref _title, value);
            }
        }

        /// <summary>
        /// Zero-based index into Notices. OnDialogOpened does not reset it, so on a newly built
        /// view model it starts at 0.
        /// </summary>
        public int currentIndex { get; set; }

        /// <summary>
        /// 1-based page shown to the user; after every move it equals currentIndex + 1.
        /// </summary>
        private int _pageNumber;
        public int PageNumber
        {
            get { return _pageNumber; }
            set
            {
                SetProperty(ref _pageNumber, value);
            }
        }

        private List<Notice> _notices;

        public List<Notice> Notices
        {
            get { return _notices; }
            set
            {
                SetProperty(ref _notices, value);
            }
        }



        private Notice _notice;
        public Notice Notice
        {
            get { return _notice; }
            set
            {
                SetProperty(ref _notice, value);
            }
        }

        private bool _isOwner;
        public bool isOwner
        {
            get { return _isOwner; }
            set
            {
                SetProperty(ref _isOwner, value);
            }
        }

        private bool _canPrevious;
        public bool CanPrevious
        {
            get { return _canPrevious; }
            set
            {
                SetProperty(ref _canPrevious, value);
            }
        }

        private bool _canNext;
        public bool CanNext
        {
            get { return _canNext; }
            set
            {
                SetProperty(ref _canNext, value);
            }
        }

        /// <summary>
        /// Created on first access. Its CanExecute returns CanPrevious, so RaiseCanExecuteChanged
        /// must follow every change of that flag for a bound button to update.
        /// </summary>
        private DelegateCommand _previousCommand;
        public DelegateCommand PreviousCommand =>
           _previousCommand ?? (_previousCommand = new DelegateCommand(ExecutePreviousCommand, CanExecutePreviousCommand));

        private bool CanExecutePreviousCommand()
        {
            return CanPrevious;
        }

        private void ExecutePreviousCommand()
        {
            // With 3 notices at index 1: index becomes 0, PageNumber 1, CanPrevious false because
            // -1 < 0, and CanNext true because 1 < 3.
            currentIndex = currentIndex - 1;
            PageNumber = currentIndex + 1;

            Notice = Notices[currentIndex];
            CanPrevious = (currentIndex - 1) >= 0;
            CanNext = (currentIndex + 1) < Notices.Count;

            // Both commands are refreshed because a single step can flip both flags.
            PreviousCommand?.RaiseCanExecuteChanged();
            NextCommand?.RaiseCanExecuteChanged();
        }

        private DelegateCommand _nextCommand;
        public DelegateCommand NextCommand =>
            _nextCommand ?? (_nextCommand = new DelegateCommand(ExecuteNextCommand, CanExecuteNextCommand));

        private bool CanExecuteNextCommand()
        {
            return CanNext;
        }

        private void ExecuteNextCommand()
        {
            // With 3 notices at index 1: index becomes 2, PageNumber 3, CanNext false because 3 <
            // 3 fails, and CanPrevious true.
            currentIndex = currentIndex + 1;
            PageNumber = currentIndex + 1;

            Notice = Notices[currentIndex];
            CanNext = (currentIndex + 1) < Notices.Count;
            CanPrevious = (currentIndex - 1) >= 0;

            PreviousCommand?.RaiseCanExecuteChanged();
            NextCommand?.RaiseCanExecuteChanged();
        }

        private DelegateCommand _notShowMsgAgainCommand;
        public DelegateCommand NotShowMsgAgainCommand =>
            _notShowMsgAgainCommand ?? (_notShowMsgAgainCommand = new DelegateCommand(ExecuteNotShowMsgAgainCommand));

        /// <summary>
        /// Marks the notice on screen and then closes. A failure of the update is caught and
        /// ignored, and the finally block closes the dialog either way.
        /// </summary>
        private async void ExecuteNotShowMsgAgainCommand()
        {
            try
            {

                  await _repository.UpdateNoticeDontShowAgain(Notice._id);

            }
            catch (Exception excep)
            {
            }
            finally
            {
                // Cancel is the same result CloseCommand gives, so the caller sees no difference
                // between the two closes.
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }


        }

        private DelegateCommand _closeCommand;
        public DelegateCommand CloseCommand =>
            _closeCommand ?? (_closeCommand = new DelegateCommand(ExecuteCloseCommand));

        private void ExecuteCloseCommand()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }


        public event Action<IDialogResult> RequestClose;

        #endregion

        public NoticeViewModel(IShopsRepository repository)
        {
            _repository = repository;
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {


        }

        /// <summary>
        /// Nothing is set unless the "Notices" key is present. isOwner is read only inside that
        /// branch.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {this.GetType().Name}\n");
            if (parameters.ContainsKey("Notices"))
            {
                isOwner = parameters.GetValue<bool>("isOwner");
                Notices = parameters.GetValue<List<Notice>>("Notices");
                Notice = Notices[0];

                // is_show_html is set here only, so only the first notice gets it. Notices reached
                // by paging keep whatever value they came with.
                if (!string.IsNullOrWhiteSpace(Notice.message_with_html)) {
                    Notice.is_show_html = true;
                }
                PageNumber = 1;
                // currentIndex is 0 here, so CanPrevious is false. CanNext is true only with more
                // than one notice; for example, with 1 notice, 1 < 1 fails.
                CanPrevious = (currentIndex - 1) >= 0;
                CanNext = (currentIndex + 1) < Notices.Count;
                PreviousCommand?.RaiseCanExecuteChanged();
                NextCommand?.RaiseCanExecuteChanged();

            }
        }
    }
}
