using Renci.SshNet;
using System;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;

namespace DataTransfer.Forms
{
    public class MainForm : Form
    {
        // The look that UploadProtocol takes when the custom setting is on.
        public static class GlobalFormSetting
        {
            public static bool enableCustomSettingsForBRAROVIO;
            public static Color BRAROVIO_color;
        }

        public MainForm()
        {
            InitializeComponent();
            // bool.Parse throws when the setting is missing or is not "true"/"false", so MainForm
            // cannot be built without it.
            GlobalFormSetting.enableCustomSettingsForBRAROVIO = bool.Parse(ConfigurationManager.AppSettings["enableCustomSettingsForBRAROVIO"]);
            // These are static, so every UploadProtocol opened later sees the values read here,
            // and tests can overwrite them directly.
            GlobalFormSetting.BRAROVIO_color = ColorTranslator.FromHtml(ConfigurationManager.AppSettings["BRAROVIO_color"]);
        }

        private void bt_uploadProtocol_Click(object sender, EventArgs e)
        {
            var settings = ConfigurationManager.AppSettings;
            string host = settings["InstrumentHost"];
            // A missing or non-numeric port throws here, outside the try below, so no connection
            // message is shown for it.
            int port = int.Parse(settings["InstrumentPort"]);
            string user = settings["InstrumentUser"];
            string password = settings["InstrumentPassword"];
            // Both clients share one set of credentials and live until the dialog closes.
            // UploadProtocol must not use them after ShowDialog returns.
            using (var sshClient = new SshClient(host, port, user, password))
            using (var sftpClient = new SftpClient(host, port, user, password))
            {
                try
                {
                    sshClient.Connect();
                    sftpClient.Connect();
                }
                catch (Exception ex)
                {
                    // If only one connection succeeds, returning still disposes both clients
                    // through the using blocks.
                    MessageBox.Show("Could not connect to the instrument: " + ex.Message, "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                using (var uploadProtocol = new UploadProtocol(sshClient, sftpClient, settings["SapiDir"], settings["ProtocolDir"]))
                {
                    // The dialog is modal, so the clients stay connected until the user closes it.
                    uploadProtocol.ShowDialog(this);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.bt_uploadProtocol = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // bt_uploadProtocol
            // 
            this.bt_uploadProtocol.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bt_uploadProtocol.Location = new System.Drawing.Point(47, 40);
            this.bt_uploadProtocol.Name = "bt_uploadProtocol";
            this.bt_uploadProtocol.Size = new System.Drawing.Size(214, 36);
            this.bt_uploadProtocol.TabIndex = 0;
            this.bt_uploadProtocol.Text = "Upload Protocol";
            this.bt_uploadProtocol.UseVisualStyleBackColor = true;
            this.bt_uploadProtocol.Click += new System.EventHandler(this.bt_uploadProtocol_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(308, 116);
            this.Controls.Add(this.bt_uploadProtocol);
            this.Name = "MainForm";
            this.Text = "DataTransfer";
            this.ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button bt_uploadProtocol;
    }
}
