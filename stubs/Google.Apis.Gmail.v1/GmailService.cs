// Stand-in for the Google.Apis.Gmail.v1 package (not served by NuGet here): only the members that
// GmailApiSender calls, built on Google.Apis. Users.Messages.Send sends the real request,
// POST gmail/v1/users/{userId}/messages/send with the message as JSON.
using Google.Apis.Discovery;
using Google.Apis.Util;
using Google.Apis.Requests;
using Google.Apis.Services;

namespace Google.Apis.Gmail.v1
{
    public class GmailService : BaseClientService
    {
        public GmailService(Initializer initializer) : base(initializer)
        {
            Users = new UsersResource(this);
        }

        public UsersResource Users { get; }

        public override string Name => "gmail";
        public override string BaseUri => "https://gmail.googleapis.com/";
        public override string BasePath => "";
        public override IList<string> Features => Array.Empty<string>();
    }

    /// <summary>
    /// Only Messages is offered here; the real UsersResource also has Drafts, History, Labels,
    /// Settings and Threads.
    /// </summary>
    public class UsersResource
    {
        public UsersResource(IClientService service)
        {
            Messages = new MessagesResource(service);
        }

        public MessagesResource Messages { get; }

        public class MessagesResource
        {
            private readonly IClientService _service;

            public MessagesResource(IClientService service)
            {
                _service = service;
            }

            /// <summary>
            /// Send is the only message call here; the real MessagesResource also lists, gets,
            /// modifies and deletes messages.
            /// </summary>
            public SendRequest Send(Data.Message body, string userId) => new(_service, body, userId);

            public class SendRequest : ClientServiceRequest<Data.Message>
            {
                private readonly Data.Message _body;

                public SendRequest(IClientService service, Data.Message body, string userId) : base(service)
                {
                    _body = body;
                    UserId = userId;
                    InitParameters();
                }

                [RequestParameter("userId", RequestParameterType.Path)]
                public string UserId { get; }

                public override string MethodName => "send";
                public override string HttpMethod => "POST";
                public override string RestPath => "gmail/v1/users/{userId}/messages/send";

                protected override object GetBody() => _body;

                protected override void InitParameters()
                {
                    base.InitParameters();
                    RequestParameters.Add("userId", new Parameter
                    {
                        Name = "userId",
                        IsRequired = true,
                        ParameterType = "path"
                    });
                }
            }
        }
    }
}

namespace Google.Apis.Gmail.v1.Data
{
    /// <summary>
    /// Only Id, Raw and ETag exist here; the real Message also carries ThreadId, LabelIds, Payload,
    /// Snippet and more.
    /// </summary>
    public class Message : Google.Apis.Requests.IDirectResponseSchema
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public virtual string? Id { get; set; }

        [Newtonsoft.Json.JsonProperty("raw")]
        public virtual string? Raw { get; set; }

        public virtual string? ETag { get; set; }
    }
}
