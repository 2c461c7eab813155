/*
 * Serves as the base view model for one wizard step. It keeps the step's navigation data (the type
 * it was reached from, the page types it may lead to and the one selected) and the work to run
 * before leaving it. Its state reaches the hosting wizard only through events. Setting BusyText,
 * ErrorText, HelpInfo or IsProcessing, or changing SelectedNextPage, updates the page's own bound
 * property and raises the matching event. ApplyAction runs the synchronous Action, then the
 * asynchronous ActionAsync, and its result decides whether the wizard may move on.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Logging;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;
using Oblatix.ManicTime.ServerWizard.ServerWizard.UpgradeValidation;
using Oblatix.ManicTime.ServerWizard.SetupLogs;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard
{
    public class WizardPage : ViewModel
    {
        /// <summary>
        /// The ErrorText setter logs through this field, and so does the host on every page change,
        /// so it has to be assigned before the page is used.
        /// </summary>
        public SetupLog SetupLog;

        #region Events
        
        /// <summary>
        /// Every event starts with an empty handler, so raising one with no subscribers needs no
        /// null check.
        /// </summary>
        public event EventHandler OnNextPageChanged = (a, b) => { };
        public event EventHandler<BusyStatusEventArgs> BusyStatusChanged = (a, b) => { };
        public event EventHandler<bool> ProcessingStatusChanged = (a, b) => { };
        
        public event EventHandler<ErrorStatusEventArgs> ErrorStatusChanged = (a, b) => { };
        public event EventHandler<HelpInfo> InfoStatusRequested = (a, b) => { };
        public event EventHandler<bool> RequestSetCanExecuteMoveNext = (a, b) => { };

        public event EventHandler RequestMoveNext = (a, b) => { };
        public event EventHandler RequestMovePrevious = (a, b) => { };
        
        #endregion

        private Type _selectedNextPage;

        #region AvailableNextPages

        /// <summary>
        /// Set by the host when this page becomes current; Back navigates to the page of this type.
        /// </summary>
        public Type PreviousPage { get; set; }
        /// <summary>
        /// Holds types, not instances; the host finds the page instance by exact type, and a null
        /// or empty array means the page offers no Next.
        /// </summary>
        public Type[] AvailableNextPages { get; set; }

        public Type SelectedNextPage
        {
            get { return _selectedNextPage; }
            set
            {
                if (_selectedNextPage == value) return;

                _selectedNextPage = value;

                // Raised only on a real change, so the host recomputes whether Next is enabled.
                OnNextPageChanged(this, EventArgs.Empty);
            }
        }
        #endregion

        public bool IsInitialPage { get; set; }

        public Func<bool> Action { get; set; }
        public Func<Task<bool>> ActionAsync { get; set; }

        /// <summary>
        /// Set by the host: true after arriving through Back, false after a forward move.
        /// </summary>
        public bool HasMovedBackwards { get; set; }
        public CancellationTokenSource CancellationTokenSource { get; set; }
        
        #region ViewModel State
        
        private string _title;
        private string _busyText;
        private string _errorText;
        private HelpInfo _helpInfo;
        private bool _isProcessing;
        private bool _allowsCurrentRunningTaskCancellation;

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value) return;

                _title = value;

                OnPropertyChanged("Title");
            }
        }

        public string BusyText
        {
            get { return _busyText; }
            set
            {
                if (_busyText == value) return;

                _busyText = value;
                OnPropertyChanged("BusyText");
                // Busy state follows the text: "Connecting..." gives IsBusyValue true, while null
                // or an empty string gives false, so clearing BusyText ends busy mode.
                BusyStatusChanged(this, new BusyStatusEventArgs { IsBusyValue = !string.IsNullOrEmpty(_busyText), BusyText = _busyText });
            }
        }

        public string ErrorText
        {
            get { return _errorText; }
            set
            {
                // There is no equality check here, unlike BusyText: each set logs and raises
                // ErrorStatusChanged again, even with the same text or null.
                _errorText = value;
                OnPropertyChanged("ErrorText");

                SetupLog.WriteInfo("ERROR {0}", ErrorText);

                ErrorStatusChanged(this, new ErrorStatusEventArgs {IsErrorVisibleValue = !string.IsNullOrEmpty(_errorText), ErrorText = _errorText});
            }
        }

        public HelpInfo HelpInfo
        {
            get { return _helpInfo; }
            set
            {
                _helpInfo = value;
                OnPropertyChanged("HelpInfo");

                // Raised on every set, including null; the host then shows its help popup if this
                // page is current.
                InfoStatusRequested(this, HelpInfo);
            }
        }

        public bool IsProcessing
        {
            get { return _isProcessing; }
            set
            {
                if (_isProcessing == value) return;

                _isProcessing = value;
                OnPropertyChanged("IsProcessing");

                // The host disables both navigation commands while this is true.
                ProcessingStatusChanged(this, _isProcessing);

            }
        }

        public void SetCanExecuteMoveNext(bool canExecute)
        {
            // Only a request: the host applies it to MoveNextCommand, and its next navigation sets
            // that command back to enabled.
            RequestSetCanExecuteMoveNext(this, canExecute);
        }

        #endregion

        #region Commands

        public DelegateCommand TaskCancellationCommand { get; private set; }

        public bool AllowsCurrentRunningTaskCancellation
        {
            get { return _allowsCurrentRunningTaskCancellation; }
            set
            {
                if(_allowsCurrentRunningTaskCancellation == value) return;
                _allowsCurrentRunningTaskCancellation = value;
                OnPropertyChanged("AllowsCurrentRunningTaskCancellation");
            }
        }

        #endregion

        public WizardPage()
        {
            IsInitialPage = false;
            Action = null;
            ActionAsync = null;
            CancellationTokenSource = new CancellationTokenSource();

            TaskCancellationCommand = new DelegateCommand(TriggerCancellationToken) { CanExecute = true };
        }

        private void TriggerCancellationToken()
        {
            // Cancels the token already handed out, then installs a fresh source so the next task
            // starts uncancelled; code holding the old token still sees the cancellation.
            CancellationTokenSource.Cancel();
            CancellationTokenSource = new CancellationTokenSource();
        }


        /// <summary>
        /// Return the selected next page
        /// </summary>
        public Type GetNextPage()
        {
            // The host navigates to this type only if it also appears in AvailableNextPages; a
            // null result keeps the wizard on this page.
            return SelectedNextPage;
        }

        /// <summary>
        /// Apply action on current page, asynchronous or synchronous and return result
        /// </summary>
        public async Task<bool> ApplyAction()
        {
            // A page with neither action cannot move forward, because ApplyAction returns false
            // here.
            if (Action == null && ActionAsync == null)
            {
                return false;
            }

            // Action runs first and gates ActionAsync. Only Action gives Action's result; only
            // ActionAsync gives its awaited result, since a missing Action counts as true; with
            // both, ActionAsync runs only when Action returned true.
            var actionResult = Action == null || Action();

            if (actionResult)
            {
                if (ActionAsync != null)
                {
                    actionResult = await ActionAsync();
                }
            }

            return actionResult;
        }

        public void ShowError(string errorText)
        {
            ApplicationLog.WriteError(errorText);
            // Logs to the application log above, and to SetupLog through the ErrorText setter.
            ErrorText = errorText;
        }

        public void ShowError(Exception ex)
        {
            ApplicationLog.WriteError(ex);
            // The format puts the prefix before the message: a SqlException gives "Sql error : "
            // followed by the message of the exception GetInnerException returns, and other
            // exception types get no prefix.
            ErrorText = string.Format("{1}{0}", ex.GetInnerException().Message, ex is Microsoft.Data.SqlClient.SqlException ||
                                                                                ex is Microsoft.SqlServer.Management.Common.ConnectionFailureException ||
                                                                                ex is Microsoft.SqlServer.Management.Smo.FailedOperationException
                                                    ? "Sql error : "
                                                    : string.Empty);
        }

        public void ShowInfo(HelpInfo helpInfo)
        {
            HelpInfo = helpInfo;
        }

        public void ShowWebsite(string url)
        {
            try
            {
                // Failures to open the browser are logged and swallowed, not shown to the user.
                UrlHelper.OpenUrlInBrowser(url);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }

        }

        public void MoveNextPage()
        {
            // The host's handler runs ApplyAction on its current page whatever the sender is.
            RequestMoveNext(this, new EventArgs());
        }

        public void MovePreviousPage()
        {
            // The host ignores the request while its current page IsProcessing.
            RequestMovePrevious(this, new EventArgs());
        }

        #region Custom EventArgs

        public class BusyStatusEventArgs : EventArgs
        {
            public bool IsBusyValue { get; set; }
            public string BusyText { get; set; }
        }

        public class ErrorStatusEventArgs : EventArgs
        {
            public bool IsErrorVisibleValue { get; set; }
            public string ErrorText { get; set; }
        }
        #endregion
    }
}
