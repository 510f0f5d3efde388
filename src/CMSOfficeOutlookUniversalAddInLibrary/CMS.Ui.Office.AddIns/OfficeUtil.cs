/*
 * Runs the two filing flows against the bridge. The first files existing emails: it gets matters
 * for the addresses, lets the user pick one in FilingForm, uploads each email's .msg and
 * attachments, and records the matter per filed email. The second runs when an email is sent: it
 * starts a conversation, writes its matter references, and tags the body with a conversation
 * marker. Choose is shared by both and replaces the static Preferences only on a confirmed choice,
 * so the dialog reopens on the last matter.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Windows.Forms;

namespace CMS.Ui.Office.AddIns
{
    public static class OfficeUtil
    {
        public const string PropertyNamespace = "Jalravel.Evolve";

        // what the filing dialog remembers: the matter chosen and Move email
        public static Preferences Preferences { get; set; }

        /// <summary>Files emails into the matter chosen in the filing dialog.</summary>
        public static RecommendationFilingResult File(List<FileMailItem> mailItems, ref Dictionary<FileMailItem, Recommendation> items, ref bool moveEmail, CMSOfficeOutlookUniversalAddInLibrary.OutlookItemFinder finder, string searchAddresses)
        {
            var bridge = new OutlookBridgeProxy();
            try
            {
                // Only communication and timeout exceptions become FailedToConnect; any other
                // exception reaches the caller.
                var recommendation = Choose(bridge.Recommendations(searchAddresses));
                if (recommendation == null)
                {
                    return RecommendationFilingResult.Cancelled;
                }

                // Choose has just set Preferences, so it is not null here. The caller receives
                // Move email through the ref argument.
                moveEmail = Preferences.MoveEmail;
                foreach (var mailItem in mailItems)
                {
                    var files = new List<string> { mailItem.MailData.Filename };
                    files.AddRange(mailItem.MailData.Attachments);
                    // An email the bridge rejects is left out of items, yet the result is still
                    // Filed. The items dictionary must not be null, because it is written through
                    // its indexer.
                    if (bridge.FileEmail(recommendation.Id, files))
                    {
                        items[mailItem] = recommendation;
                    }
                }

                return RecommendationFilingResult.Filed;
            }
            catch (Exception ex) when (ex is CommunicationException || ex is TimeoutException)
            {
                CMSOfficeBridgeLibrary.AddInLogger.Logger.Error(ex);
                return RecommendationFilingResult.FailedToConnect;
            }
        }

        /// <summary>Starts a conversation for an email being sent, in the matter of its To and From addresses.</summary>
        public static bool File(FileMailItem mailItem, bool prompt, ref Dictionary<string, string> conversationPropertyReferences, Guid conversationId, bool isNewConversation, CMSOfficeOutlookUniversalAddInLibrary.OutlookItemFinder finder, string toEmail, string fromEmail)
        {
            // An email in an existing conversation returns true without contacting the bridge.
            if (!isNewConversation)
            {
                return true;
            }

            // The lookup sends both addresses joined as "to;from". This overload does not catch
            // bridge failures.
            var recommendations = new OutlookBridgeProxy().Recommendations(string.Join(";", toEmail, fromEmail));
            // With no prompt and exactly one match, that matter is used without a dialog.
            // Otherwise any matches are shown in the dialog. No matches gives null without showing
            // the dialog.
            var recommendation = !prompt && recommendations.Count == 1 ? recommendations[0] : recommendations.Count > 0 ? Choose(recommendations) : null;
            if (recommendation == null)
            {
                // On cancel the ref dictionary is set to null, so the caller cannot reuse an
                // earlier one.
                conversationPropertyReferences = null;
                return false;
            }

            var newConversationId = Guid.NewGuid();
            // MailInfoID, MailInfoSourceID and RecommendationID all carry the same recommendation
            // Id.
            conversationPropertyReferences = new Dictionary<string, string>
            {
                { "MailInfoRef", recommendation.Information["Reference"] },
                { "MailInfoID", recommendation.Id.ToString() },
                { "MailInfoType", recommendation.Information["Type"] },
                { "MailInfoSourceID", recommendation.Id.ToString() },
                { "RecommendationID", recommendation.Id.ToString() },
                { "DoNotFileSequence", bool.FalseString },
            };
            MailItemUtil.RegisterConversation(newConversationId, conversationPropertyReferences);

            // The conversation is already registered when this lookup runs, so a missing item
            // returns false with that registration in place.
            var item = finder.FindMailItem(mailItem.MailItemEntryId);
            if (item == null)
            {
                return false;
            }

            // The marker follows a blank line, so a body of "Hi" becomes "Hi\r\n\r\n[EVOLVE:<new
            // id>]". The item is saved and then released.
            item.Body = string.Format("{0}\r\n\r\n[EVOLVE:{1}]", item.Body, newConversationId);
            item.Save();
            Marshal.ReleaseComObject(item);
            return true;
        }

        private static Recommendation Choose(List<Recommendation> recommendations)
        {
            using (var form = new FilingForm(recommendations, Preferences))
            {
                // Cancel and an empty selection both give null and leave Preferences untouched.
                if (form.ShowDialog() != DialogResult.OK || form.Recommendation == null)
                {
                    return null;
                }

                Preferences = new Preferences { RecommendationId = form.Recommendation.Id, MoveEmail = form.MoveEmail };
                return form.Recommendation;
            }
        }
    }
}
