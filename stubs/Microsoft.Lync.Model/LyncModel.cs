// Stand-in for the Lync 2013 client SDK (assembly Microsoft.Lync.Model). The Lync client is a host
// program that is not here: this plain stand-in holds only the types and members MSLync.LyncBroker
// uses, so that the dialer builds and runs. Its client is never signed in and knows no contacts but
// those a caller looks up by URI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Lync.Model.Conversation;

namespace Microsoft.Lync.Model
{
    public enum ClientState { Invalid = -1, Uninitialized, SignedOut, SigningIn, SignedIn, SigningOut, ShuttingDown, Initializing }
    public enum ContactInformationType { Availability, ContactEndpoints }
    public enum ContactEndpointType { Invalid, Lync, WorkPhone, MobilePhone, HomePhone, OtherPhone }
    public enum LyncClientCapabilityTypes { Invalid = 0 }
    public enum SearchProviders { GlobalAddressList = 1 }
    [Flags] public enum SearchFields { EmailAddresses = 1, SipAddress = 2 }
    public enum SearchOptions { Default = 0 }

    public class SearchException : Exception
    {
        public SearchException(string message) : base(message) { }
    }

    public class ClientStateChangedEventArgs : EventArgs
    {
        public ClientState NewState { get; set; }
        public ClientState OldState { get; set; }
        public int StatusCode { get; set; }
    }

    public class ContactInformationChangedEventArgs : EventArgs
    {
        public IEnumerable<ContactInformationType> ChangedContactInformation { get; set; }
    }

    public class LyncClient
    {
        private static readonly LyncClient Client = new LyncClient();

        public static LyncClient GetClient() { return Client; }
        public static Extensibility.Automation GetAutomation() { return new Extensibility.Automation(); }

        public ClientState State { get; private set; } = ClientState.Uninitialized;
        public string Uri { get; private set; } = string.Empty;
        public LyncClientCapabilityTypes Capabilities { get { return LyncClientCapabilityTypes.Invalid; } }
        public Self Self { get; } = new Self();
        public ContactManager ContactManager { get; } = new ContactManager();
        public ConversationManager ConversationManager { get; } = new ConversationManager();

        /// <summary>
        /// Nothing in this stub raises StateChanged or ClientDisconnected, so State stays
        /// Uninitialized. The real Lync client raises these events as it signs in, signs out or
        /// goes away.
        /// </summary>
        public event EventHandler<ClientStateChangedEventArgs> StateChanged;
        public event EventHandler ClientDisconnected;
    }

    public class Self
    {
        public Contact Contact { get; } = new Contact("sip:self");
    }

    public class Contact
    {
        private readonly List<object> _endpoints = new List<object>();

        public Contact(string uri)
        {
            Uri = uri;
            if (uri.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                _endpoints.Add(new ContactEndpoint(uri, ContactEndpointType.OtherPhone));
        }

        public string Uri { get; private set; }
        public event EventHandler<ContactInformationChangedEventArgs> ContactInformationChanged;

        public object GetContactInformation(ContactInformationType type)
        {
            if (type == ContactInformationType.ContactEndpoints) return new List<object>(_endpoints);
            // Any type other than ContactEndpoints gives a fixed 0 in this stub. The real Contact
            // reports the contact's actual information, such as current availability.
            return 0;
        }

        public ContactEndpoint CreateContactEndpoint(string uri)
        {
            return new ContactEndpoint(uri, uri.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ? ContactEndpointType.OtherPhone : ContactEndpointType.Lync);
        }
    }

    public class ContactEndpoint
    {
        public ContactEndpoint(string uri, ContactEndpointType type)
        {
            Uri = uri;
            Type = type;
            DisplayName = uri;
        }

        public string Uri { get; private set; }
        public ContactEndpointType Type { get; private set; }
        public string DisplayName { get; private set; }
    }

    public class SearchResults
    {
        public IList<Contact> Contacts { get; set; }
    }

    public class ContactManager
    {
        public Contact GetContactByUri(string uri) { return new Contact(uri); }

        public IAsyncResult BeginSearch(string searchText, SearchProviders providers, SearchFields fields, SearchOptions options, uint maxResults, AsyncCallback callback, object state)
        {
            // No address list here: a search finds nobody.
            var task = Task.Factory.StartNew(_ => new SearchResults { Contacts = new List<Contact>() }, state);
            if (callback != null) task.ContinueWith(t => callback(t));
            return task;
        }

        public SearchResults EndSearch(IAsyncResult asyncResult)
        {
            return ((Task<SearchResults>)asyncResult).Result;
        }
    }
}

namespace Microsoft.Lync.Model.Extensibility
{
    public class Automation { }
}

namespace Microsoft.Lync.Model.Conversation
{
    using Microsoft.Lync.Model.Conversation.AudioVideo;

    public enum ConversationAction { AddParticipant }
    public enum ModalityTypes { AudioVideo }
    public enum ModalityAction { Connect }

    public class ConversationManager
    {
        public IList<Conversation> Conversations { get; } = new List<Conversation>();

        public Conversation AddConversation()
        {
            var conversation = new Conversation(this);
            Conversations.Add(conversation);
            return conversation;
        }
    }

    public class Conversation
    {
        private readonly ConversationManager _manager;

        internal Conversation(ConversationManager manager)
        {
            _manager = manager;
            Modalities[ModalityTypes.AudioVideo] = new AVModality();
        }

        public IDictionary<ModalityTypes, Modality> Modalities { get; } = new Dictionary<ModalityTypes, Modality>();

        // Without a signed-in client nobody can be added to a conversation.
        public bool CanInvoke(ConversationAction action) { return false; }
        public void AddParticipant(ContactEndpoint endpoint) { }
        public void End() { _manager.Conversations.Remove(this); }
    }

    public class Modality
    {
        public bool CanInvoke(ModalityAction action) { return false; }
    }
}

namespace Microsoft.Lync.Model.Conversation.AudioVideo
{
    public class AVModality : Modality
    {
        public IAsyncResult BeginConnect(AsyncCallback callback, object state)
        {
            // Connecting always throws in this stub. The real AVModality starts connecting the
            // audio call and reports completion through the callback.
            throw new InvalidOperationException("No Lync client to connect the call");
        }

        public void EndConnect(IAsyncResult asyncResult) { }
    }
}
