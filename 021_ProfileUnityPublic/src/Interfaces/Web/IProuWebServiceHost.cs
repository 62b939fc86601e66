/*
 * Describes a WCF service host through an interface: the contract type it serves, a URI directory
 * and a singleton instance, along with communication state, description, credentials, endpoint
 * registration, open and close, and lifecycle events.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace ProfileUnity.Public.Interfaces.Web
{
    public interface IProuWebServiceHost
    {               
        Type Interface { get; }
        string UriDirectory { get; }
        object SingletonInstance { get; }

        /// <summary>
        /// The value is one of the WCF CommunicationState members: Created, Opening, Opened,
        /// Closing, Closed or Faulted.
        /// </summary>
        CommunicationState State { get; }
        ServiceDescription Description { get; }
        ServiceCredentials Credentials { get; }

        ServiceEndpoint AddServiceEndpoint(Type implementedContract, Binding binding, Uri address);

        void Close();
        void Open();

        event EventHandler Opened;
        event EventHandler Opening;
        event EventHandler Closed;
        event EventHandler Closing;
        event EventHandler Faulted;
        event EventHandler<UnknownMessageReceivedEventArgs> UnknownMessageReceived;
    }
}
