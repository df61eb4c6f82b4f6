// Stand-in of Windows.ApplicationModel.AppService: the connection through which the system
// service sends the app messages. A test builds an AppServiceConnection, activates the app in the
// background with an AppServiceTriggerDetails over it (Windows.StandIn.Host.ActivateInBackgroundAsync),
// then sends requests through Windows.StandIn.Host.SendAppServiceRequestAsync.
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    public sealed class AppServiceConnection
    {
        public AppServiceConnection()
        {
        }

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

        internal void RaiseRequestReceived(AppServiceRequest request)
        {
            RequestReceived?.Invoke(this, new AppServiceRequestReceivedEventArgs(request));
        }
    }

    public sealed class AppServiceTriggerDetails
    {
        public AppServiceTriggerDetails(AppServiceConnection appServiceConnection, string name = "")
        {
            AppServiceConnection = appServiceConnection;
            Name = name;
        }

        public AppServiceConnection AppServiceConnection { get; }

        public string Name { get; }
    }

    public sealed class AppServiceRequest
    {
        internal AppServiceRequest(ValueSet message)
        {
            Message = message;
        }

        public ValueSet Message { get; }
    }

    public sealed class AppServiceRequestReceivedEventArgs
    {
        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request)
        {
            Request = request;
        }

        public AppServiceRequest Request { get; }
    }
}
