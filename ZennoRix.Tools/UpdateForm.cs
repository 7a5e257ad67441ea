/*
 * Downloads an update archive from a URL taken from the string table to a fixed temp path as soon
 * as the form loads, showing progress in the bar. When the download ends without error and the
 * file exists, the archive is unzipped into a new temp folder, the first file matching a pattern
 * is started if its name has the expected ending, and the static close-request event is raised. A
 * user close before completion cancels the download.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.ComponentModel;
using Ionic.Zip;
using System.Resources;

namespace ZennoRix.Tools
{
	public class UpdateForm : Form
	{
		#region fields
		private WebClient webClient;
		private Label downloadLabel;
		private ProgressBar progressBar;
		private string url = GetStringResource(692);
		private string tempFileName = Path.GetTempPath() + GetStringResource(802); // downloaded update name
		/// <summary>
		/// Set only when the user closes mid-download, so the completion handler's error branch
		/// returns without its message box.
		/// </summary>
		private bool canClose = false;
		/// <summary>
		/// Once true, a user close no longer cancels the download or shows the notice.
		/// </summary>
		private bool downloadComplete = false;
		private CustomComponentRM rM; 	// to have access to:
										// 1) the local ResourceManager of this assembly
										// 2) the calling ResourceManager of the calling-assembly
		public ResourceManager GetRM //expose it public
		{
			get { 
				return rM; 
			}
		}

		#endregion

		#region events
		public static event EventHandler OnMachCloseRequest;
		#endregion

		#region constructors
		public UpdateForm(System.Reflection.Assembly calling_ass):base()
		{
			// Must come before InitializeComponent, which applies layout resources through rM.
			rM = new CustomComponentRM(calling_ass,typeof(global::ZennoRix.Tools.UpdateForm).Assembly,typeof(global::ZennoRix.Tools.UpdateForm));
			InitializeComponent();
			// Handlers are attached here, before Load starts the download, so no progress or
			// completion event is missed.
			webClient = new WebClient();	// create it once only
			webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(webClient_DownloadFileCompleted);
			webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(webClient_DownloadProgressChanged);
			this.Load += new EventHandler(UpdateForm_Load);
			this.FormClosing += new FormClosingEventHandler(UpdateForm_FormClosing);
		}
		#endregion

		#region event Handlers
		private void UpdateForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Closes from code, like the this.Close calls after downloadComplete is set, skip this
			// branch.
			if (e.CloseReason == CloseReason.UserClosing && !downloadComplete)
			{
				canClose = true;
				webClient.CancelAsync();
				MessageBox.Show(rM.GetString(GetStringResource(824)), rM.GetString(GetStringResource(860)), MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}
		private void UpdateForm_Load(object sender, EventArgs e)
		{
			webClient.DownloadFileAsync(new Uri(url), tempFileName);
		}

		private void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			// ProgressPercentage runs from 0 to 100.
			progressBar.Value = e.ProgressPercentage;
		}

		private void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			if (e.Error != null)
			{
				downloadComplete = true;
				if (canClose)
					return;
				MessageBox.Show(rM.GetString(GetStringResource(894)), rM.GetString(GetStringResource(926)), MessageBoxButtons.OK, MessageBoxIcon.Error);
				this.Close();
				return;
			}
			// Set before Close so FormClosing does not cancel or show the cancel notice.
			downloadComplete = true;
			if (File.Exists(tempFileName))
				ExtractAndStartUpdate();
			this.Close();
		}
		#endregion

		#region utilities
		private void ExtractAndStartUpdate()
		{
			try
			{
				// A new folder of its own, so only the archive's files are found and started there.
				string tempDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
				using (ZipFile zip = ZipFile.Read(tempFileName))
					zip.ExtractAll(tempDir, ExtractExistingFileAction.OverwriteSilently);
				// Only the first match in GetFiles order is checked; if its name lacks the ending,
				// nothing starts and no message appears.
				string[] fn = Directory.GetFiles(tempDir, GetStringResource(956));
				if (fn.Length > 0 && fn[0].EndsWith(GetStringResource(984)))
				{
					Process.Start(fn[0]);
					// A short pause after starting the process, before subscribers are told to
					// close.
					Thread.Sleep(200);
					this.RaiseCloseRequest(this, null);	// inform that the user want to close now		
				}
			}
			catch (Exception err)
			{
				MessageBox.Show(err.Message, rM.GetString(GetStringResource(996)), MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void InitializeComponent()
		{
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.downloadLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// progressBar
			this.rM.ApplyResources(this.progressBar, GetStringResource(1030));
			this.progressBar.Name = GetStringResource(1030);
			// 
			// downloadLabel
			this.rM.ApplyResources(this.downloadLabel, GetStringResource(1058));
			this.downloadLabel.Name = GetStringResource(1058);
			// 
			// UpdateForm
			this.rM.ApplyResources(this, GetStringResource(1078));
			this.Controls.Add(this.downloadLabel);
			this.Controls.Add(this.progressBar);
			this.MaximizeBox = false;
			this.Name = GetStringResource(1092);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// The form owns the WebClient it created, so it disposes it with itself.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
				webClient.Dispose();
			base.Dispose(disposing);
		}

		private static string GetStringResource(int id)
		{
			return (string)StringLookup.Boxer.GetString(id);
		}

		#endregion
		#region OnMachCloseRequest event raise function
		private void RaiseCloseRequest(object sender, EventArgs e)
		{
			// The event is static, so handlers added through any instance receive the request.
			if (OnMachCloseRequest != null) OnMachCloseRequest(sender , e);
		}
		#endregion
	}
}
