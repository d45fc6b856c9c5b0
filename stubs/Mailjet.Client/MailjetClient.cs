// Stand-in for the Mailjet mail service client (Mailjet.Client). It reaches no server: every request
// answers as an unreachable service does, with no success status and no records.
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Mailjet.Client
{
    /// <summary>
    /// A resource of the mail service API, by name.
    /// </summary>
    public class ResourceInfo
    {
        public ResourceInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// A request for one resource, narrowed by filters (no server is there to apply them).
    /// </summary>
    public class MailjetRequest
    {
        public ResourceInfo Resource { get; set; }

        public MailjetRequest Filter(string key, string value)
        {
            return this;
        }
    }

    /// <summary>
    /// The service's answer: a status code and a JSON body.
    /// </summary>
    public class MailjetResponse
    {
        private readonly JObject content;

        public MailjetResponse(int statusCode, JObject content)
        {
            StatusCode = statusCode;
            this.content = content ?? new JObject();
        }

        public int StatusCode { get; }

        public bool IsSuccessStatusCode => StatusCode >= 200 && StatusCode < 300;

        public T GetValue<T>(string key)
        {
            JToken token = content[key];
            return token == null ? default(T) : token.ToObject<T>();
        }
    }

    /// <summary>
    /// Client of the mail service. No server is reachable: a request gets no status (0) and an empty body.
    /// </summary>
    public class MailjetClient
    {
        public MailjetClient(string apiKey, string apiSecret)
        {
        }

        public Task<MailjetResponse> GetAsync(MailjetRequest request)
        {
            return Task.FromResult(new MailjetResponse(0, null));
        }
    }
}
