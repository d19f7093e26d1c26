/*
 * Shared base for the view models: it adds a busy flag and loading text that raise change
 * notifications through BindableBase, and it creates a connectivity service for each instance. It
 * supplies InitializeAsync and RefreshAsync hooks that do nothing until a subclass overrides them.
 * RefreshCommand wraps RefreshAsync so a view can bind one command that marks the model busy while
 * the refresh runs.
 */
using System;
using System.Threading.Tasks;
using CrewConnection.Data;
using CrewConnection.Services.Networking;
using CrewConnection.Services.Networking.Base;
using Xamarin.Forms;
using CrewConnection.Resx;
using CrewConnection.Helpers;

namespace CrewConnection.ViewModels.Base
{
    public class ViewModelBase : BindableBase
    {
        private string activityIndicatorText = Resources.LoadingText;
        public string ActivityIndicatorText
        {
            get { return activityIndicatorText; }
            set { SetProperty(ref activityIndicatorText, value); }
        }

        //Dependency Injection
        protected readonly IConnectivityService NetworkService;

        private bool isBusy;
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                SetProperty(ref isBusy, value);
            }
        }

        public ViewModelBase(string callerName = null)
        {
            if (NetworkService == null)
            {
                NetworkService = new ConnectivityService();
            }
        }

        /// <summary>
        /// Each default returns an already completed task, so callers such as ViewModelLocator can
        /// invoke any overload without checking whether a subclass overrides it.
        /// </summary>
        public virtual Task InitializeAsync()
        {
            return Task.FromResult(false);
        }

        public virtual Task InitializeAsync(Action<CheckResult> _addDevice, Action _clearTableSection)
        {
            return Task.FromResult(false);
        }

        public virtual Task InitializeAsync(object navigationData)
        {
            return Task.FromResult(false);
        }

        Command _refreshCommand;
        public Command RefreshCommand
        {
            get
            {
                // Built on first read and then cached, so every binding shares one Command
                // instance.
                return _refreshCommand ??
                    (_refreshCommand = new Command(async (props) =>
                    {
                        IsBusy = true;
                        // When this setting is on, a REFRESH message is broadcast with this model
                        // as sender before the model's own refresh runs.
                        if (Settings.IsNetworkControlEnabled)
                        {
                            MessagingCenter.Send<object>(this, "REFRESH");
                        }
                        await RefreshAsync();
                        IsBusy = false;
                    }));
            }
        }

        public virtual Task RefreshAsync()
        {
            return Task.FromResult(false);
        }
    }
}
