/*
 * Connects views to view models by naming convention and holds the Autofac container that creates
 * them. RegisterDependencies must run before any view sets the AutoWireViewModel attached
 * property, because the change handler resolves from the container. The handler maps the view's
 * type name to a view model type in the same assembly and resolves it. It then sets that view
 * model as the BindingContext and starts its InitializeAsync without awaiting it.
 */
using System;
using System.Globalization;
using System.Reflection;
using Xamarin.Forms;
using Plugin.Connectivity;
using Acr.UserDialogs;
using Autofac;
using CrewConnection.Data;
using CrewConnection.Helpers;
using CrewConnection.Services.ConnectionSuiteAPI;
using CrewConnection.Services.ConnectionSuiteAPI.Base;
using CrewConnection.Services.Beacon;
using CrewConnection.Services.Beacon.Base;
using CrewConnection.Services.SingleInstanceHttpClient;
using CrewConnection.Services.Networking;
using CrewConnection.Services.Networking.Base;
using CrewConnection.Services.ConnectionSuiteAPIHelpers;
using CrewConnection.ViewModels.Base;
using CrewConnection.Views;

namespace CrewConnection.ViewModels.Base
{
    class ViewModelLocator
    {
        public static readonly BindableProperty AutoWireViewModelProperty =
            BindableProperty.CreateAttached("AutoWireViewModel", typeof(bool), typeof(ViewModelLocator), false, propertyChanged: OnAutoWireViewModelChanged);

        public static bool GetAutoWireViewModel(BindableObject bindable)
        {
            return (bool)bindable.GetValue(ViewModelLocator.AutoWireViewModelProperty);
        }

        public static void SetAutoWireViewModel(BindableObject bindable, bool value)
        {
            bindable.SetValue(ViewModelLocator.AutoWireViewModelProperty, value);
        }

        private static IContainer container;

        public static T Resolve<T>()
        {
            return container.Resolve<T>();
        }

        public static bool UseMockService { get; set; }

        /// <summary>
        /// View models are registered with no lifetime, so Autofac creates a new one on every
        /// resolve. The API, beacon, HTTP client and helper services are single shared instances.
        /// Calling this again disposes the previous container along with the instances it owns,
        /// then builds a fresh one.
        /// </summary>
        public static void RegisterDependencies(bool useMockServices = false)
        {
            var builder = new ContainerBuilder();

            builder.RegisterType<ConnectionPageViewModel>();
            builder.RegisterType<DevicesPageViewModel>();
            builder.RegisterType<LoginPageViewModel>();
            builder.RegisterType<MailPageViewModel>();
            builder.RegisterType<MorePageViewModel>();
            builder.RegisterType<AcknowledgementsPageViewModel>();


            builder.RegisterType<ConnectionSuiteAPIService>().As<IConnectionSuiteAPIService>().SingleInstance();
            builder.RegisterType<BeaconService>().As<IBeaconService>().SingleInstance();
            builder.RegisterType<HttpClientService>().SingleInstance();
            builder.RegisterType<ConnectivityService>().As<IConnectivityService>();
            builder.RegisterType<ConnectionSuiteAPIHelpers>().SingleInstance();

            ViewModelLocator.UseMockService = useMockServices;
            container?.Dispose();
            container = builder.Build();
        }

        static void OnAutoWireViewModelChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var view = bindable as Element;
            if (view == null)
            {
                return;
            }


            var viewType = view.GetType();
            // Example: a view type CrewConnection.Views.MorePageView becomes
            // CrewConnection.ViewModels.MorePageViewModel, qualified with the view's assembly name
            // so that Type.GetType searches that assembly.
            var viewName = viewType.FullName.Replace(".Views.", ".ViewModels.");
            var viewAssemblyName = viewType.GetTypeInfo().Assembly.FullName;
            var viewModelName = string.Format(CultureInfo.InvariantCulture, "{0}Model, {1}", viewName, viewAssemblyName);

            var viewModelType = Type.GetType(viewModelName);
            // A view with no matching view model type keeps whatever BindingContext it already
            // had.
            if (viewModelType == null)
            {
                return;
            }
            view.BindingContext = container.Resolve(viewModelType);

            // Only the devices page view model receives the view's AddDevice and ClearTableSection
            // methods as callbacks; every other view model gets the parameterless InitializeAsync.
            if (view is DevicesPageView devicesView)
            {
                (view.BindingContext as ViewModelBase).InitializeAsync(devicesView.AddDevice, devicesView.ClearTableSection);
                return;
            }
            (view.BindingContext as ViewModelBase).InitializeAsync();
        }
    }
}
