// Stand-in for the Mailjet mail service client (Mailjet.Client): the list recipient resource and its filter key.
namespace Mailjet.Client.Resources
{
    /// <summary>
    /// The list recipient resource (a contact's membership of a mailing list).
    /// </summary>
    public static class Listrecipient
    {
        public static readonly ResourceInfo Resource = new ResourceInfo("listrecipient");

        public const string ContactEmail = "ContactEmail";
    }
}
