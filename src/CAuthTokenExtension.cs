/*
 * WCF endpoint behavior that registers itself as the client message inspector, so each outgoing
 * request carries a header holding whatever CAuthToken.Outgoing refers to at send time.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>
	/// Adds CAuthToken.Outgoing as a SOAP header to every request of the endpoint.
	/// </summary>
	public class CAuthTokenExtension : IEndpointBehavior, IClientMessageInspector
	{
		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
		{
			// Adding this same instance is what makes BeforeSendRequest run for every call made
			// through the endpoint.
			clientRuntime.MessageInspectors.Add(this);
		}

		public object BeforeSendRequest(ref Message request, IClientChannel channel)
		{
			request.Headers.Add(MessageHeader.CreateHeader(CAuthToken.HeaderName, CAuthToken.HeaderNamespace, CAuthToken.Outgoing));
			// Replies are left untouched, so no correlation state is needed.
			return null;
		}

		public void AfterReceiveReply(ref Message reply, object correlationState) { }
		public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
		public void Validate(ServiceEndpoint endpoint) { }
	}
}
