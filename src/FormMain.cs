/*
 * Builds the main window for listing a device's recording days and hours and downloading the
 * selected clips. It places a tool strip, a checkbox tree and a status bar at fixed pixel
 * positions. Button clicks start work on a Network object, which reports back through
 * OnNetworkMessage with a code and either null for success or an error text. The tree fills in two
 * steps: a date list adds top-level days with placeholder children, and expanding a day swaps the
 * placeholder for its hours. The clips button is a two-mode toggle whose mode is kept in its Tag.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using GetClips.Properties;

namespace GetClips {
	public class FormMain : Form {
		private const String BTN_GET_DATES = "BTN_GET_DATES";
		private const String BTN_GET_CLIPS = "BTN_GET_CLIPS";
		private const String BTN_SETTINGS = "BTN_SETTINGS";
		private const int WIDTH = 640;
		private const int HEIGHT = 400;
		private const int STATUS_BAR_HEIGHT = 20;
		/// <summary>
		/// A negative type tells SetStatusMessage to change only the text and keep whatever icon is
		/// showing.
		/// </summary>
		private const int STATUS_NONE = -1;
		private const int STATUS_INFORMATION = 0;
		private const int STATUS_WARNING = 1;
		private const int STATUS_ERROR = 2;
		private const int STATUS_PROGRESS = 3;

		/// <summary>
		/// Created in the constructor with OnNetworkMessage as its callback; every listing and
		/// download request goes through it, and Dispose stops it.
		/// </summary>
		private Network mNetwork;

		private ToolStripContainer mToolStripContainer;
		private ToolStripButton mButtonGetClips;
		private ToolStripButton mButtonGetDates;
		private TreeView mTreeView;

		private PictureBox mImageStatus;
		private Label mLabelStatus;
		private Panel mPanelStatus;

		/// <summary>
		/// Sizes every child from WIDTH, HEIGHT and STATUS_BAR_HEIGHT instead of docking them, so
		/// OnFormResize has to repeat the same sums whenever the window changes size.
		/// </summary>
		public FormMain() {
			// Network
			mNetwork = new Network(OnNetworkMessage);

			// Form
			AutoScaleMode = AutoScaleMode.Font;
			Text = Program.APP_NAME;
			StartPosition = FormStartPosition.Manual;
			Location = new Point(100, 100);
			ClientSize = new Size(WIDTH, HEIGHT);
			Icon = Resources.ico_main;
			HelpButton = false;
			
			// ToolStripButtons
			mButtonGetDates = new ToolStripButton("Lista giorni", Resources.img_download1, OnToolStripButtonClick);
			mButtonGetDates.Enabled = true;
			mButtonGetDates.Name = BTN_GET_DATES;
			mButtonGetDates.TextImageRelation = TextImageRelation.ImageAboveText;
			mButtonGetDates.ToolTipText = "Scarica la lista delle date di registrazione disponibili";
			
			mButtonGetClips = new ToolStripButton("Scarica clips", Resources.img_download2, OnToolStripButtonClick);
			// Stays disabled until a date list has loaded, because the clip request is built from
			// the tree's nodes.
			mButtonGetClips.Enabled = false;
			mButtonGetClips.Name = BTN_GET_CLIPS;
			mButtonGetClips.Tag = true; // Start
			mButtonGetClips.TextImageRelation = TextImageRelation.ImageAboveText;
			mButtonGetClips.ToolTipText = "Scarica le clips relative alle date selezionate";

			ToolStripButton buttonSettings = new ToolStripButton("Impostazioni", Resources.img_settings, OnToolStripButtonClick);
			buttonSettings.Name = BTN_SETTINGS;
			buttonSettings.TextImageRelation = TextImageRelation.ImageAboveText;
			buttonSettings.ToolTipText = "Modifica le impostazioni del programma";

			// ToolStrip
			ToolStrip toolStripButtons = new ToolStrip();
			toolStripButtons.Stretch = true;
			toolStripButtons.GripStyle = ToolStripGripStyle.Hidden;
			toolStripButtons.Items.Add(mButtonGetDates);
			toolStripButtons.Items.Add(mButtonGetClips);
			toolStripButtons.Items.Add(buttonSettings);

			// ToolStripContainer
			mToolStripContainer = new ToolStripContainer();
			mToolStripContainer.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
			mToolStripContainer.Top = 0;
			mToolStripContainer.TopToolStripPanel.Controls.Add(toolStripButtons);
			mToolStripContainer.Height = toolStripButtons.Height;
			mToolStripContainer.Width = WIDTH;

			// PictureBoxLogo
			PictureBox pictureBox = new PictureBox();
			pictureBox.Dock = DockStyle.Right;
			pictureBox.Height = STATUS_BAR_HEIGHT;
			pictureBox.Width = Resources.img_logo.Width;
			pictureBox.Image = Resources.img_logo;

			// Elementi Status
			mImageStatus = new PictureBox();
			mImageStatus.Height = STATUS_BAR_HEIGHT;
			mImageStatus.Image = Resources.img_information;
			mImageStatus.Left = 3;
			mImageStatus.Width = Resources.img_information.Width + 3;
			mImageStatus.Top = 2;

			mLabelStatus = new Label();
			mLabelStatus.Height = STATUS_BAR_HEIGHT;
			// The label starts where the icon box ends, so the icon's width decides the label's
			// left edge.
			mLabelStatus.Left = mImageStatus.Width;
			mLabelStatus.Text = Program.APP_NAME;
			mLabelStatus.TextAlign = ContentAlignment.MiddleLeft;
			// At the 640-pixel width, this gives the label whatever space is left between the
			// status icon and the logo.
			mLabelStatus.Width = WIDTH - mImageStatus.Width - pictureBox.Width;

			// TreeView
			mTreeView = new TreeView();
			// Fills the gap between the tool strip and the status bar; for example, a 50-pixel
			// tool strip leaves 400 - 50 - 20 = 330 pixels.
			mTreeView.Height = HEIGHT - mToolStripContainer.Height - STATUS_BAR_HEIGHT;
			mTreeView.Width = WIDTH;
			mTreeView.Top = mToolStripContainer.Height;
			mTreeView.AllowDrop = false;
			mTreeView.CheckBoxes = true;
			mTreeView.FullRowSelect = true;
			// Keeps days and hours ordered by their text as nodes are added.
			mTreeView.TreeViewNodeSorter = new NodeSorter();
			mTreeView.AfterExpand += new TreeViewEventHandler( OnTreeNodeExpand );

			// PanelStatus
			mPanelStatus = new Panel();
			mPanelStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			mPanelStatus.Height = STATUS_BAR_HEIGHT;
			// The status panel sits on the bottom edge. The bottom anchor keeps it there on resize.
			mPanelStatus.Top = HEIGHT - STATUS_BAR_HEIGHT;
			mPanelStatus.Width = WIDTH;
			mPanelStatus.Controls.Add(mImageStatus);
			mPanelStatus.Controls.Add(mLabelStatus);
			mPanelStatus.Controls.Add(pictureBox);

			// Form
			Resize += new EventHandler(OnFormResize);
			Controls.Add(mPanelStatus);
			Controls.Add(mToolStripContainer);
			Controls.Add(mTreeView);
		}

		protected override void Dispose(bool disposing) {
			// Abort clips download/upload
			mNetwork.EndGetClips();
			mNetwork.Wait();

			// Superclass
			base.Dispose(disposing);
		}

		// Network events callback
		private void OnNetworkMessage(int code, String data) {
			TreeNode tn;

			// A null data means success and otherwise carries the error text; for update messages
			// it holds the progress text. Codes other than these three are ignored.
			switch (code) {
			case Network.MSG_GET_DATES_DONE:
				// Enable button
				mButtonGetDates.Enabled = true;

				// Show result
				if(data == null) {
					mTreeView.BeginUpdate();
					foreach(DictionaryEntry entry in mNetwork.Dates) {
						// Each day reads as its key followed by its value in brackets, and the
						// placeholder child makes it expandable so OnTreeNodeExpand can load its
						// hours later.
						tn = mTreeView.Nodes.Add(entry.Key + " [" + entry.Value + " ore]");
						tn.Nodes.Add("...");
					} // foreach
					mTreeView.EndUpdate();

					mButtonGetClips.Enabled = true;
					SetStatusMessage("Operazione completata", STATUS_INFORMATION);
				} else {
					// After a failed listing the clips button stays off, since the tree was
					// emptied before the request and has nothing to select.
					mButtonGetClips.Enabled = false;
					SetStatusMessage("Operazione non riuscita: " + data, STATUS_ERROR);
					MessageBox.Show(data, Program.APP_NAME);
				} // if
				break;
			case Network.MSG_GET_CLIPS_DONE:
				// Show result
				if(data == null) {
					SetStatusMessage("Operazione completata", STATUS_INFORMATION);
					MessageBox.Show("Avviso: se il dispositivo è impostato con registrazione su evento non effettua sovrascrittura automatica, è necessario rimuovere le clips dalla SD Card manualmente", Program.APP_NAME);
				} else {
					SetStatusMessage("Operazione non riuscita: " + data, STATUS_ERROR);
					MessageBox.Show(data, Program.APP_NAME);
				} // if

				// Enable buttons
				mButtonGetClips.Enabled = true;
				// Returns the toggle to start mode whether the download finished, failed or was
				// stopped.
				mButtonGetClips.Tag = true; // Start
				mButtonGetClips.Text = "Scarica clips";
				mButtonGetDates.Enabled = true;
				break;
			case Network.MSG_GET_CLIPS_UPDATE:
				// STATUS_NONE keeps the loading icon set when the download began and swaps only
				// the text.
				SetStatusMessage(data, STATUS_NONE);
				break;
			} // switch
		}

		// User interface events callback
		private void OnFormResize(object sender, EventArgs e) {
			// Resize controls
			mToolStripContainer.Width = ClientSize.Width;
			mTreeView.Height = ClientSize.Height - mToolStripContainer.Height - STATUS_BAR_HEIGHT;
			mTreeView.Width = ClientSize.Width;
			mPanelStatus.Width = ClientSize.Width;
			// Uses a fixed 100-pixel margin instead of the icon and logo widths; at a client width
			// of 800 the label gets 700.
			mLabelStatus.Width = ClientSize.Width - 100;
		}

		/// <summary>
		/// Runs on every expand, so reopening a day clears its children and asks the network again.
		/// The date is the node text up to the first space. A node without a space, or a reply with
		/// no hours, gets the placeholder back so the day can still be expanded.
		/// </summary>
		private void OnTreeNodeExpand(object sender, TreeViewEventArgs e) {
			int max;
			int index;

			// Clear nodes
			e.Node.Nodes.Clear();

			// Get files
			max = 0;
			index = e.Node.Text.IndexOf(' ');
			if(index > 0) max = mNetwork.GetClipsHours(e.Node.Text.Substring(0, index), Network.FIRST_PAGE);

			// Update UI
			if(max > 0) {
				// Add nodes
				foreach(String node in mNetwork.Hours) e.Node.Nodes.Add(node);
			} else {
				e.Node.Nodes.Add("...");
			} // if
		}

		/// <summary>
		/// Dispatches on the button Name that the constructor set from the BTN_ constants.
		/// </summary>
		private void OnToolStripButtonClick(object sender, EventArgs e) {
			ToolStripButton tsb = (ToolStripButton) sender;
			ArrayList list;
			int index;
			String date;
			DialogSettings dialog;

			switch(tsb.Name) {
			case BTN_GET_DATES:
				// Update UI
				SetStatusMessage("Lista date - Operazione in corso...", STATUS_PROGRESS);
				// Both buttons stay off until MSG_GET_DATES_DONE re-enables them, and the tree is
				// emptied first so the new list does not add to the old one.
				mButtonGetDates.Enabled = false;
				mButtonGetClips.Enabled = false;

				// Get dates
				mTreeView.Nodes.Clear();
				mNetwork.GetDates(Network.FIRST_PAGE);
				break;
			case BTN_GET_CLIPS:
				// Tag true means start mode, where the checked nodes become a list of request
				// strings. For a day reading "X [3 ore]" the date part is "X": checking the day
				// sends "X", while checking only its hour H sends "X_H".
				if((bool) tsb.Tag) {
					// Check dates
					list = new ArrayList();
					foreach(TreeNode tn in mTreeView.Nodes) {
						index = tn.Text.IndexOf(' ');
						if (index > 0) {
							date = tn.Text.Substring(0, index);
							// A checked day requests the whole date and ignores its hour ticks.
							// Otherwise each checked hour is sent as date + '_' + hour. A day with no
							// hours listed has only the placeholder, which is not an hour and is
							// never sent.
							if(tn.Checked) {
								list.Add(date);
							} else {
								foreach(TreeNode node in tn.Nodes) {
									if(node.Checked && node.Text != "...") list.Add(date + '_' + node.Text);
								} // foreach
							} // if
						} // if
					} // foreach

					if(list.Count > 0) {
						// Start download
						SetStatusMessage("Scarica clips (" + list.Count + " date selezionate) - Operazione in corso...", STATUS_PROGRESS);
						// Switches the button to abort mode and blocks a new date listing while
						// the transfer runs.
						tsb.Tag = false; // Abort
						tsb.Text = "Interrompi";
						mButtonGetDates.Enabled = false;
						mNetwork.BeginGetClips(list);
					} else {
						MessageBox.Show("Selezionare almeno una data");
					} // if
				} else {
					// Abort download
					SetStatusMessage("Interruzione richiesta...", STATUS_PROGRESS);
					// This only requests the stop. The button returns to start mode when the
					// MSG_GET_CLIPS_DONE message arrives.
					mNetwork.EndGetClips();
				} // if
				break;
			case BTN_SETTINGS:
				// The settings dialog is modal, so this handler waits until it closes, and the
				// dialog is disposed right after.
				dialog = new DialogSettings();
				dialog.ShowDialog();
				dialog.Dispose();
				break;
			} // switch
		}

		private void SetStatusMessage(String message, int type) {
			mLabelStatus.Text = message;
			// A negative type such as STATUS_NONE skips the icon change; STATUS_INFORMATION and
			// any unlisted non-negative value show the information icon.
			if(type >= 0) {
				switch(type) {
				case STATUS_PROGRESS:
					mImageStatus.Image = Resources.img_loading;
					break;
				case STATUS_ERROR:
					mImageStatus.Image = Resources.img_error;
					break;
				case STATUS_WARNING:
					mImageStatus.Image = Resources.img_warning;
					break;
				default:
					mImageStatus.Image = Resources.img_information;
					break;
				} // switch
			} // if
		}

		//
		// NodeSorter
		//

		internal class NodeSorter : IComparer {
			/// <summary>
			/// Compares two nodes by their text with String.Compare; both arguments are treated as
			/// TreeNode.
			/// </summary>
			public int Compare(Object x, Object y) {
				TreeNode tx = x as TreeNode;
				TreeNode ty = y as TreeNode;
				return String.Compare(tx.Text, ty.Text);
			}
		}
	}
}
