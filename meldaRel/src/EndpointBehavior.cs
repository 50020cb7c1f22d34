/*
 * Adds a client message inspector that puts three SOAP headers, Token, Username and Password, onto
 * each outgoing request of the client the behavior is attached to. The behavior object holds the
 * values, and the inspector keeps a reference to it, so the headers reflect the behavior's
 * properties at the moment of each send. Only the client hook acts; the binding, dispatch and
 * validation hooks do nothing.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace meldaRel
{
    /// <summary>
    /// Sends the sign-in token and the credentials it was issued for as SOAP headers
    /// (Token, Username, Password in http://tempuri.org/) on every request of the client.
    /// </summary>
    public class EndpointBehavior : IEndpointBehavior
    {
        public const string HeaderNamespace = "http://tempuri.org/";

        public EndpointBehavior(string token, string username, string password)
        {
            Token = token;
            Username = username;
            Password = password;
        }

        /// <summary>Read at each send, so a renewed token reaches the next request.</summary>
        public string Token { get; set; }
        public string Username { get; private set; }
        public string Password { get; private set; }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // The inspector gets this behavior rather than copies of its values, so a later change
            // to Token shows in the next request's headers.
            clientRuntime.MessageInspectors.Add(new HeaderInspector(this));
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        private class HeaderInspector : IClientMessageInspector
        {
            private readonly EndpointBehavior behavior;

            public HeaderInspector(EndpointBehavior behavior)
            {
                this.behavior = behavior;
            }

            public object BeforeSendRequest(ref Message request, IClientChannel channel)
            {
                request.Headers.Add(MessageHeader.CreateHeader("Token", HeaderNamespace, behavior.Token));
                request.Headers.Add(MessageHeader.CreateHeader("Username", HeaderNamespace, behavior.Username));
                request.Headers.Add(MessageHeader.CreateHeader("Password", HeaderNamespace, behavior.Password));
                // Returning null means AfterReceiveReply receives no correlation state, which it
                // ignores anyway.
                return null;
            }

            public void AfterReceiveReply(ref Message reply, object correlationState)
            {
            }
        }
    }
}
