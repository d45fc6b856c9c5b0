/*
 * Asks Mailjet's list-recipient resource whether an email address is still subscribed, and stores
 * the answer in the shared application settings. VerifyEmail sends a GET filtered by the address,
 * reads Count and the first and last Data entries, and writes the result to WindowMain.settings
 * before returning it. Any path that does not reach that return, including an empty address, a
 * failed status, zero matches or an exception, records and returns true.
 */
using Mailjet.Client;
using Mailjet.Client.Resources;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace ElveZo
{
    public class MailJetService
    {
        public const string PUBLIC_API_KEY = "YOUR_MAILJET_PUBLIC_API_KEY";
        public const string PRIVATE_API_KEY = "YOUR_MAILJET_PRIVATE_API_KEY";

        public MailJetService()
        {
            
        }

        public async Task<bool> VerifyEmail(string email)
        {
            try {
                if (email != "") {
                    MailjetClient client = new MailjetClient(PUBLIC_API_KEY, PRIVATE_API_KEY);

                    MailjetRequest listRecipients = new MailjetRequest {
                        Resource = Listrecipient.Resource
                    }
                    .Filter(Listrecipient.ContactEmail, email);

                    var response = await client.GetAsync(listRecipients);
                    if (response.IsSuccessStatusCode) {
                        int count = response.GetValue<int>("Count");
                        if (count > 0) {
                            JArray data = response.GetValue<JArray>("Data");
                            // Only the first and last records are read, and with a single match
                            // both are that same entry. The address counts as subscribed if either
                            // has IsUnsubscribed false, so true and false gives true.
                            var subscribed0 = data.First.Value<bool>("IsUnsubscribed");
                            var subscribed1 = data.Last.Value<bool>("IsUnsubscribed");
                            bool isSubscribed = false;
                            if (subscribed0 == false || subscribed1 == false) {
                                isSubscribed = true;
                            }
                            Utils.LogWrite(LogEventType.Error, "VerifyEmail isSubscribed: " + isSubscribed.ToString());
                            WindowMain.settings.IsSubscribedToMailjet = isSubscribed;
                            return isSubscribed;
                        }
                    }
                }
            }
            catch (Exception e) {
                WindowMain.settings.IsSubscribedToMailjet = true;
                Utils.LogWrite(LogEventType.Error, "Verify Mailist List Issue: " + e.ToString());
            }
            // Also reached after the catch block, so exceptions end here as well.
            WindowMain.settings.IsSubscribedToMailjet = true;
            return true;
        }
    }
}
