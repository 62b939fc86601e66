/*
 * Builds the installer's modal message dialogs from one auto-sizing form. The base form stacks the
 * message above a right-aligned button row, with OK every time and with Cancel only when asked
 * for. It wires these buttons as the accept and cancel buttons, so Enter and Escape answer the
 * dialog. The subclasses only supply fixed titles and texts for particular upgrade and folder
 * problems.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ProfileUnity.Installer.Tools
{
    /// <summary>
    /// The installer's message dialog: a message with OK, or with OK and Cancel. ShowDialog answers
    /// DialogResult.OK or DialogResult.Cancel.
    /// </summary>
    public class InstallerMsgBox : Form
    {
        /// <summary>
        /// canCancel decides whether a Cancel button exists; without one, closing the window from
        /// its title bar still makes ShowDialog return Cancel.
        /// </summary>
        public InstallerMsgBox(string title, string message, bool canCancel)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            // TopMost keeps the dialog above other windows while it waits for an answer.
            TopMost = true;
            // With GrowAndShrink the form takes exactly the size of its content, so the label's
            // width limit sets the dialog's width.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true };
            // A maximum of 480 pixels wide and 0 high makes a long message wrap at 480 pixels and
            // grow downward without limit.
            layout.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new Size(480, 0) });

            // RightToLeft puts the first button added at the far right, so with Cancel added
            // before OK the row reads OK, Cancel from left to right.
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Anchor = AnchorStyles.Right };
            if (canCancel)
            {
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(cancel);
                // Escape closes the dialog with Cancel.
                CancelButton = cancel;
            }

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            buttons.Controls.Add(ok);
            // Enter answers OK.
            AcceptButton = ok;

            layout.Controls.Add(buttons);
            Controls.Add(layout);
        }
    }

    /// <summary>
    /// Asks whether the upgrade may go on although the service runs under a custom account.
    /// </summary>
    public class NotLocalSystemMsgBox : InstallerMsgBox
    {
        /// <summary>
        /// The only dialog here that offers Cancel, so the caller can stop the upgrade; the account
        /// name is shown exactly as given.
        /// </summary>
        public NotLocalSystemMsgBox(string serviceAccount)
            : base("ProfileUnity Service Account",
                $"The upgrade has detected a custom service account ({serviceAccount}) has been set for the Renvetor Labs ProfileUnity Service.\r\n" +
                "\r\nThis upgrade will cause the service account to be reverted back to Local System.\r\n" +
                "\r\nDO NOT PROCEED unless you know the service account credentials and are prepared to put them back in place when the install has completed.\r\n" +
                "\r\nShould the upgrade continue?", true)
        {
        }
    }

    public class InvalidFolderMsgBox : InstallerMsgBox
    {
        /// <summary>
        /// OK only: the dialog reports the bad folder and leaves the retry to the caller.
        /// </summary>
        public InvalidFolderMsgBox()
            : base("Invalid Folder", "The folder location that was provided is invalid; please enter a valid folder path.", false)
        {
        }
    }

    public class UpgradeOSVersionMsgBox : InstallerMsgBox
    {
        /// <summary>
        /// OK only, so the dialog informs but cannot stop anything; what happens next rests with
        /// the caller.
        /// </summary>
        public UpgradeOSVersionMsgBox()
            : base("Operating System Not Supported",
                "ProfileUnity Console and its dependencies require a 64-bit operating system, version 2016 or newer.\r\n" +
                "\r\nPlease download a database backup from the Administration section of your current ProfileUnity Console version, deploy a new Windows Server running at least version 2016, install the ProfileUnity Console and restore the backup.\r\n" +
                "\r\nPlease contact licensing@vendor.example to have your license reset so that it can be re-activated on the new ProfileUnity Console server after the database has been restored.", false)
        {
        }
    }

    /// <summary>
    /// Tells that a server in a cluster is not upgraded in place.
    /// </summary>
    public class CustomMsgBox : InstallerMsgBox
    {
        /// <summary>
        /// OK only; the text lists the cluster steps, and the dialog itself cancels nothing.
        /// </summary>
        public CustomMsgBox()
            : base("ProfileUnity Cluster",
                "This ProfileUnity server is part of a cluster and cannot be upgraded in place.\r\n" +
                "\r\nPlease remove each node from the cluster, upgrade each node and then rebuild the cluster. All nodes must be upgraded to the same version before rejoining the cluster.", false)
        {
        }
    }
}
