/*
 * Settings dialog: on construction it loads the connection, download-type, port and folder values
 * from Program.Settings.Config into input controls. It lays them out as label/control pairs in a
 * two-column table. A single click handler tells the buttons apart by their Name. Save writes
 * every control back into the config, persists it and closes with OK. The folder button only
 * updates the path kept in the button's Tag until Save is pressed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using GetClips.Properties;

namespace GetClips
{
    public class DialogSettings : Form
    {
        #region Definizioni
        /// <summary>
        /// Nomi dei controlli name
        /// </summary>
        private const string BTN_SAVE = "BTN_SAVE";
        /// <summary>
        /// These values are assigned to the buttons' Name properties and matched as case labels in
        /// OnButtonClick, so a name and its case must stay equal.
        /// </summary>
        private const string BTN_CANCEL = "BTN_CANCEL";
        private const string BTN_PATH = "BTN_PATH";
        #endregion

        #region Istanze
        /// <summary>
        /// Oggetti di navigazione e controllo
        /// </summary>
        private FolderBrowserDialog mFolderDialog;
        private TextBox mCtrlHost;
        private TextBox mCtrlUser;
        private TextBox mCtrlPass;
        private ComboBox mCtrlType;
        private NumericUpDown mCtrlPortWeb;
        /// <summary>
        /// Its Tag, not its Text, carries the folder path that Save writes back to the config.
        /// </summary>
        private Button mCtrlPath;
        private Button mButtonSave;
        private Button mButtonCancel;
        #endregion

        public DialogSettings()
        {
            // Folder dialog
            this.mFolderDialog = new FolderBrowserDialog();
            this.mFolderDialog.Description = "Seleziona la cartella...";
            this.mFolderDialog.ShowNewFolderButton = true;

            // The Desktop\Clips fallback only seeds the folder dialog's start location; the config
            // Path and the button Tag keep the original, possibly empty, value.
            String path = Program.Settings.Config.Path;
            if (path == null || path.Equals(""))
            {
                path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Clips");
            }

            this.mFolderDialog.SelectedPath = path;


            #region Controlli

            // Tabella
            TableLayoutPanel table = new TableLayoutPanel();
            // With two columns, each addControl call (title label, then control) fills one row,
            // and the two buttons added last share the final row.
            table.ColumnCount = 2;
            table.BorderStyle = BorderStyle.FixedSingle;
            table.Padding = new Padding(0);
            table.Dock = DockStyle.Fill;

            // Intestazione
            Label lblIntestazione = new Label();
            lblIntestazione.Font = new Font(lblIntestazione.Font, FontStyle.Bold);
            lblIntestazione.Text = Program.APP_NAME;
            lblIntestazione.TextAlign = ContentAlignment.MiddleLeft;
                        

            // Host del DVR
            this.mCtrlHost = new TextBox();
            this.mCtrlHost.Text = Program.Settings.Config.Host;

            // Username
            this.mCtrlUser = new TextBox();
            this.mCtrlUser.Text = Program.Settings.Config.Username;

            // Password
            this.mCtrlPass = new TextBox();
            this.mCtrlPass.Text = Program.Settings.Config.Password;
            this.mCtrlPass.PasswordChar = '*';

            // Tipologia download, Video o Immagini
            this.mCtrlType = new ComboBox();
            this.mCtrlType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.mCtrlType.Items.AddRange(new object[]
            {
                   "Video",
                   "Immagini"
            });

            // Select default item          
            this.mCtrlType.SelectedItem = Program.Settings.Config.TypeVid ? "Video" : "Immagini";
            
            // Porta web
            this.mCtrlPortWeb = new NumericUpDown();
            this.mCtrlPortWeb.Minimum = 0;
            this.mCtrlPortWeb.Maximum = 65535;
            // NumericUpDown throws if the stored port falls outside the 0–65535 range set just
            // above, so the limits must be set before Value.
            this.mCtrlPortWeb.Value = Program.Settings.Config.PortWeb;

            // Click cartella
            this.mCtrlPath = new Button();
            this.mCtrlPath.Text = "Scegli cartella";
            // If the user never picks a folder, Save writes this same value back unchanged.
            this.mCtrlPath.Tag = Program.Settings.Config.Path;
            this.mCtrlPath.Name = BTN_PATH;
            this.mCtrlPath.Click += new EventHandler(OnButtonClick);

            // Pulsante per salvare le impostazioni
            this.mButtonSave = new Button();
            this.mButtonSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;            
            this.mButtonSave.Click += new EventHandler(OnButtonClick);
            this.mButtonSave.Margin = new Padding(15, 0, 0, 5);
            this.mButtonSave.Name = BTN_SAVE;
            this.mButtonSave.Text = "Salva";

            // Pulsante per chiudere la dialog delle impostazioni
            this.mButtonCancel = new Button();
            this.mButtonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.mButtonCancel.Click += new EventHandler(OnButtonClick);
            this.mButtonCancel.Margin = new Padding(0, 0, 15, 5);
            this.mButtonCancel.Name = BTN_CANCEL;
            this.mButtonCancel.Text = "Annulla";

            // Aggiunta controlli
            this.addControl(table, lblIntestazione, "", false);
            this.addControl(table, this.mCtrlHost, "Host:", false);
            this.addControl(table, this.mCtrlUser, "Username:", true);
            this.addControl(table, this.mCtrlPass, "Password:", true);
            this.addControl(table, this.mCtrlType, "Tipologia:", true);
            this.addControl(table, this.mCtrlPortWeb, "Porta web:", true);
            this.addControl(table, this.mCtrlPath, "Cartella clips:", true);
            table.Controls.Add(this.mButtonSave);
            table.Controls.Add(this.mButtonCancel);

            // Ridimensionamento table e spazio pulsanti
            int width = 300;
            // The client height is the cancel button's bottom edge plus a 10-pixel margin, read
            // before the table is added to the form.
            int height = this.mButtonCancel.Top + this.mButtonCancel.Height + 10;

            // Pressing Enter fires mButtonSave's click, which runs the same save path as clicking
            // it.
            this.AcceptButton = mButtonSave;
            this.ClientSize = new Size(width, height);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = Resources.ico_settings;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Impostazioni";

            // Aggiunta table
            this.Controls.Add(table);

            #endregion
        }

        /// <summary>
        /// Creates a title label 80 pixels wide with the control's height, and sets the control to
        /// 200 pixels wide, or 100 when half_width is true. For example, 80 + 200 = 280 fits within
        /// the 300-pixel client width.
        /// </summary>
        private void addControl(TableLayoutPanel tlp, Control ctrl, string title, bool half_width)
        {
            Label lbl = new Label();
            lbl.Text = title;
            lbl.Height = ctrl.Height;
            lbl.TextAlign = ContentAlignment.MiddleLeft;
            lbl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            lbl.Width = 80;            
            ctrl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            ctrl.Width = half_width ? 100 : 200;

            tlp.Controls.Add(lbl);
            tlp.Controls.Add(ctrl);
        }

        private void OnButtonClick(object sender, EventArgs evArgs)
        {
            // The cast holds because this handler is attached only to the three buttons above.
            Button btn = (Button) sender;

            switch (btn.Name)
            {
                case BTN_SAVE:

                    Program.Settings.Config.Host = this.mCtrlHost.Text;
                    Program.Settings.Config.Username = this.mCtrlUser.Text;
                    Program.Settings.Config.Password = this.mCtrlPass.Text;
                    // SelectedItem is never null here, because the constructor selects one item
                    // and DropDownList blocks free text.
                    Program.Settings.Config.TypeVid = this.mCtrlType.SelectedItem.Equals("Video");
                    Program.Settings.Config.PortWeb = (int) this.mCtrlPortWeb.Value;
                    // The value is the folder chosen in the dialog, or the value loaded at
                    // construction if no folder was chosen.
                    Program.Settings.Config.Path = (string) this.mCtrlPath.Tag;
                    Program.Settings.Save();

                    this.DialogResult = DialogResult.OK;
                    this.Close();

                    break;

                case BTN_PATH:
                    // If the dialog is cancelled, Tag keeps its previous path.
                    if (mFolderDialog.ShowDialog() == DialogResult.OK)
                    {
                        this.mCtrlPath.Tag = this.mFolderDialog.SelectedPath;
                    }
                    break;

                default:
                    // This branch handles BTN_CANCEL. Closing a modal form whose DialogResult is
                    // still None reports Cancel, and nothing is saved.
                    this.Close();
                    break;
            }
        }
    }
}
