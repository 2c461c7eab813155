/*
 * Drives a multi-page wizard. It holds the WizardPage view models, tracks which one is current,
 * and exposes navigation, busy, error and help-popup state for the view to bind to. When the view
 * attaches, it subscribes to every page's events and shows the page marked IsInitialPage. From
 * then on, pages report busy text, errors, help requests, processing state and next-page choices
 * through those events, and the status handlers act only when the sender is the current page.
 * Moving forward runs the current page's action first and changes page only when that succeeds and
 * names an allowed next page. Each page records the type it was reached from, and Back follows
 * that record.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;
using Oblatix.ManicTime.ServerWizard.ServerWizard.UpgradeValidation;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard
{
    public class ServerWizardViewModel : ViewModel
    {
        /// <summary>
        /// Must be set before the view attaches, because OnViewAttached iterates it and picks the
        /// initial page from it.
        /// </summary>
        private WizardPage[] _wizardPages;
        private WizardPage _currentWizardPage;
        private bool _canMovePrevious;
        private bool _canMoveNext;
        private bool _isBusy;
        private string _busyText;
        private bool _errorVisibility;
        private string _errorText;
        private bool _infoVisibility;
        private HelpInfo _helpInfo;

        #region Commands

        public DelegateCommand MovePreviousCommand { get; private set; }
        public DelegateCommand MoveNextCommand { get; private set; }
        public DelegateCommand ErrorOkCommand { get; private set; }
        public DelegateCommand InfoOkCommand { get; private set; }
        public DelegateCommand NavigateUrlCommand { get; private set; }

        #endregion

        #region ViewModel State

        /// <summary>
        /// Like every property below, it raises PropertyChanged only on a real change; arrays and
        /// pages are compared by reference.
        /// </summary>
        public WizardPage[] WizardPages
        {
            get { return _wizardPages; }
            set
            {
                if (_wizardPages == value)
                    return;

                _wizardPages = value;
                OnPropertyChanged("WizardPages");
            }
        }

        public WizardPage CurrentWizardPage
        {
            get { return _currentWizardPage; }
            set
            {
                if (_currentWizardPage == value) return;
                // The type of the page being left; it is null on the first assignment.
                var previousPage = _currentWizardPage != null ? _currentWizardPage.GetType() : null;

                _currentWizardPage = value;

                // If the new page lists the page being left among its next pages, the user went
                // Back, so the new page keeps its stored PreviousPage. Example: A (initial) then
                // B; going Back from B finds B in A.AvailableNextPages, so A.PreviousPage stays
                // null rather than becoming B. The value must not be null, since its
                // AvailableNextPages is read here.
                if (_currentWizardPage.AvailableNextPages != null && _currentWizardPage.AvailableNextPages.Contains(previousPage))
                {
                    previousPage = _currentWizardPage.PreviousPage;
                }

                CurrentWizardPageChanged(previousPage);

                // Runs after the page change, so busy state left by the previous page never
                // carries over to the new one.
                IsBusy = false;

                OnPropertyChanged("CurrentWizardPage");
            }
        }

        public bool CanMovePrevious
        {
            get { return _canMovePrevious; }
            set
            {
                if (_canMovePrevious == value)
                    return;

                _canMovePrevious = value;
                OnPropertyChanged("CanMovePrevious");
            }
        }

        public bool CanMoveNext
        {
            get { return _canMoveNext; }
            set
            {
                if (_canMoveNext == value)
                    return;

                _canMoveNext = value;
                OnPropertyChanged("CanMoveNext");
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy == value)
                    return;

                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        public string BusyText
        {
            get { return _busyText; }
            set
            {
                if (_busyText == value)
                    return;

                _busyText = value;
                OnPropertyChanged("BusyText");
            }
        }

        /// <summary>
        /// Turned on or off by the current page's ErrorStatusChanged and turned off by
        /// ErrorOkCommand.
        /// </summary>
        public bool ErrorVisibility
        {
            get { return _errorVisibility; }
            set
            {
                if (_errorVisibility == value)
                    return;

                _errorVisibility = value;
                OnPropertyChanged("ErrorVisibility");
            }
        }

        public string ErrorText
        {
            get { return _errorText; }
            set
            {
                if (_errorText == value)
                    return;

                _errorText = value;
                OnPropertyChanged("ErrorText");
            }
        }

        /// <summary>
        /// Turned on when the current page requests help and turned off by InfoOkCommand.
        /// </summary>
        public bool InfoVisibility
        {
            get { return _infoVisibility; }
            set
            {
                if (_infoVisibility == value)
                    return;

                _infoVisibility = value;
                OnPropertyChanged("InfoVisibility");
            }
        }

        public HelpInfo HelpInfo
        {
            get { return _helpInfo; }
            set
            {
                if (_helpInfo == value)
                    return;

                _helpInfo = value;
                OnPropertyChanged("HelpInfo");
            }
        }

        #endregion

        public ServerWizardViewModel()
        {
            // Both navigation commands reuse the handlers that pages trigger through
            // RequestMoveNext and RequestMovePrevious, with this view model as sender; every
            // command starts enabled.
            MovePreviousCommand = new DelegateCommand((x) => OnMovePrevious(this, EventArgs.Empty)) { CanExecute = true };
            MoveNextCommand = new DelegateCommand((x) => OnMoveNext(this, new EventArgs())) { CanExecute = true };
            ErrorOkCommand = new DelegateCommand((x) => OnErrorOk()) { CanExecute = true };
            InfoOkCommand = new DelegateCommand((x) => OnInfoOk()) { CanExecute = true };
            NavigateUrlCommand = new DelegateCommand((x) => OnNavigateTo()) { CanExecute = true };
        }

        protected override void OnViewAttached(bool isReattached)
        {
            base.OnViewAttached(isReattached);

            // Every page is subscribed, not just the current one, because any page can become
            // current later; the sender checks in the handlers filter out the others.
            _wizardPages.Each(w =>
                    {
                        w.BusyStatusChanged += BusyStatusChanged;
                        w.ErrorStatusChanged += ErrorStatusChanged;
                        w.RequestMoveNext += OnMoveNext;
                        w.RequestMovePrevious += OnMovePrevious;
                        w.RequestSetCanExecuteMoveNext += SetCanExecuteMoveNext;
                        w.InfoStatusRequested += InfoStatusRequested;
                        w.OnNextPageChanged += CurrentSelectedNextPageChanged;
                        w.ProcessingStatusChanged += ProcessingStatusChanged;
                    });

            // First throws InvalidOperationException if no page has IsInitialPage set; if several
            // do, the earliest in the array wins.
            CurrentWizardPage = _wizardPages.First(p => p.IsInitialPage);
        }

        protected override void OnViewDetached()
        {
            base.OnViewDetached();

            // Removes exactly the handlers added in OnViewAttached; without this, a reattach would
            // subscribe them again and each page event, such as RequestMoveNext, would run its
            // handler twice.
            _wizardPages.Each(w =>
            {
                w.BusyStatusChanged -= BusyStatusChanged;
                w.ErrorStatusChanged -= ErrorStatusChanged;
                w.RequestMoveNext -= OnMoveNext;
                w.RequestMovePrevious -= OnMovePrevious;
                w.RequestSetCanExecuteMoveNext -= SetCanExecuteMoveNext;
                w.InfoStatusRequested -= InfoStatusRequested;
                w.OnNextPageChanged -= CurrentSelectedNextPageChanged;
                w.ProcessingStatusChanged -= ProcessingStatusChanged;
            });
        }

        private void BusyStatusChanged(object sender, WizardPage.BusyStatusEventArgs e)
        {
            // Events from pages that are not shown are ignored, so a background page cannot change
            // the shared busy overlay.
            if (CurrentWizardPage != sender) return;

            IsBusy = e.IsBusyValue;
            BusyText = e.BusyText;
        }

        private void ProcessingStatusChanged(object sender, bool isProcessing)
        {
            if (CurrentWizardPage != sender) return;

            // Both navigation commands stay disabled while the current page is processing, and are
            // enabled again when it reports false.
            MovePreviousCommand.CanExecute = MoveNextCommand.CanExecute = !isProcessing;
        }

        private void ErrorStatusChanged(object sender, WizardPage.ErrorStatusEventArgs e)
        {
            if (CurrentWizardPage != sender) return;

            ErrorVisibility = e.IsErrorVisibleValue;
            ErrorText = e.ErrorText;
        }

        private async void OnMoveNext(object sender, EventArgs e)
        {
            // Acts on the current page whatever the sender is; the IsProcessing check blocks a
            // second Next while that page's work runs.
            if (CurrentWizardPage.IsProcessing) return;
            // A false result from the page's Action or ActionAsync keeps the wizard on this page.
            var success = await CurrentWizardPage.ApplyAction();
            if (!success) return;
            
            // CanMoveNext is false when the page has no next pages or no selection; after a
            // successful action on such a page, CloseWindow(true) is called.
            if (!CanMoveNext)
            {
                CloseWindow(true);
            }

            var nextPage = CurrentWizardPage.GetNextPage();

            // The selected type must also appear in AvailableNextPages, or the wizard stays put;
            // Single needs exactly one page of that type in WizardPages and throws otherwise.
            if (nextPage != null && CurrentWizardPage.AvailableNextPages.Contains(nextPage))
            {
                CurrentWizardPage = WizardPages.Single(p => p.GetType() == nextPage);
            }

            // Applies to whichever page is now current, which is the same page when no move
            // happened.
            CurrentWizardPage.HasMovedBackwards = false;
            MoveNextCommand.CanExecute = true;
        }

        private void OnMovePrevious(object sender, EventArgs e)
        {
            if (CurrentWizardPage.IsProcessing) return;
            // Single throws if no page matches PreviousPage, as on the initial page where
            // PreviousPage is null; CanMovePrevious is false there.
            CurrentWizardPage = WizardPages.Single(p => p.GetType() == CurrentWizardPage.PreviousPage);
            // Set after the switch, so it marks the page being returned to, not the one being
            // left.
            CurrentWizardPage.HasMovedBackwards = true;
            MoveNextCommand.CanExecute = true;
        }

        /// <summary>
        /// Unlike the status handlers, this accepts requests from any page, not only the current
        /// one.
        /// </summary>
        private void SetCanExecuteMoveNext(object sender, bool e)
        {
            MoveNextCommand.CanExecute = e;
        }

        private void InfoStatusRequested(object sender, HelpInfo e)
        {
            if (CurrentWizardPage != sender) return;

            HelpInfo = e;
            InfoVisibility = true;
        }

        private void CurrentSelectedNextPageChanged(object sender, EventArgs e)
        {
            // Recomputed from the current page even when another page raised the event, using the
            // same rule as CurrentWizardPageChanged.
            CanMoveNext = CurrentWizardPage.AvailableNextPages != null &&
                      CurrentWizardPage.AvailableNextPages.Any() &&
                      CurrentWizardPage.SelectedNextPage != null;
        }

        private void CurrentWizardPageChanged(Type previousPage)
        {
            // Records where this page was reached from; OnMovePrevious later follows it.
            CurrentWizardPage.PreviousPage = previousPage;

            // Back is offered on every page except the initial one; Next needs a non-empty
            // AvailableNextPages and a selected next page.
            CanMovePrevious = !CurrentWizardPage.IsInitialPage;
            CanMoveNext = CurrentWizardPage.AvailableNextPages != null &&
                          CurrentWizardPage.AvailableNextPages.Any() && 
                          CurrentWizardPage.SelectedNextPage != null;

            CurrentWizardPage.SetupLog.WriteInfo("-> {0} page", CurrentWizardPage.Title);
        }

        private void OnErrorOk()
        {
            // Only hides the popup; ErrorText keeps its last value until the page sends a new one.
            ErrorVisibility = false;
        }

        private void OnInfoOk()
        {
            InfoVisibility = false;
        }

        private void OnNavigateTo()
        {
            // HelpInfo.HelpUrl is null for most messages, so the view should only offer this
            // command when a URL exists.
            UrlHelper.OpenUrlInBrowser(HelpInfo.HelpUrl);
        }
    }
}
