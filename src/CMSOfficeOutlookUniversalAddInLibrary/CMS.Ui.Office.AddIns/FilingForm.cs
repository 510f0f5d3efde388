/*
 * Shows the filing dialog: one "Reference - Description" line per recommendation, plus a Move
 * email box. It preselects the matter and the box state remembered in Preferences, and exposes the
 * user's choice after ShowDialog.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace CMS.Ui.Office.AddIns
{
    /// <summary>The filing dialog: the matter to file into, and whether to move the email.</summary>
    public class FilingForm : Form
    {
        private readonly List<Recommendation> recommendations;
        private readonly ListBox matters = new ListBox { Dock = DockStyle.Fill };
        private readonly CheckBox moveEmail = new CheckBox { Text = "Move email", Dock = DockStyle.Bottom };

        public FilingForm(List<Recommendation> recommendations, Preferences preferences)
        {
            this.recommendations = recommendations;
            Text = "File to Evolve";
            var fileButton = new Button { Text = "File", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
            // Controls dock in reverse order of addition, so the list box, added first, fills the
            // space left by the bottom-docked box and buttons.
            Controls.AddRange(new Control[] { matters, moveEmail, fileButton, cancelButton });
            AcceptButton = fileButton;
            CancelButton = cancelButton;
            foreach (var recommendation in recommendations)
            {
                matters.Items.Add(string.Format("{0} - {1}", recommendation.Information["Reference"], recommendation.Information["Description"]));
            }

            // Preselection takes the remembered matter's index when that matter is still in the
            // list, otherwise the first matter, otherwise nothing. For example, remembered Id 7
            // with list Ids [3, 7] selects index 1.
            var remembered = preferences == null ? -1 : recommendations.FindIndex(r => r.Id == preferences.RecommendationId);
            matters.SelectedIndex = remembered >= 0 ? remembered : recommendations.Count > 0 ? 0 : -1;
            moveEmail.Checked = preferences != null && preferences.MoveEmail;
        }

        /// <summary>
        /// Null when nothing is selected, as with an empty list, so callers must check it.
        /// </summary>
        public Recommendation Recommendation => matters.SelectedIndex < 0 ? null : recommendations[matters.SelectedIndex];

        public bool MoveEmail => moveEmail.Checked;
    }
}
