/*
 * Lets a user manage protocol files in a remote directory over SFTP and edit the calibration
 * blocks of a remote InstConfig.ini. Refresh lists the remote files into Protocols_list_available
 * and reads each file's Calibration_ID, while Add Protocol puts local .sts files into
 * Protocols_list_new. Both lists feed the sorted list box, and the handlers match entries by file
 * name. Selecting a protocol looks up its ID in the calibrations that readconfig parses and fills
 * the four parameter boxes. Set Calibration downloads InstConfig.ini again, parses it, fills ID
 * gaps, updates one block and uploads the rewritten text.
 */
using DataTransfer.Properties;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DataTransfer.Forms
{
    /// <summary>
    /// The form's state lives in the clients, the directories and the three lists. The designer
    /// part of the class builds the controls and attaches the handlers that use them.
    /// </summary>
    public class UploadProtocol : Form
    {

        private SshClient _sshClient;
        /// <summary>
        /// Every remote read, write, list and delete goes through this client. The form only uses
        /// it and does not open or close it.
        /// </summary>
        private SftpClient _sftpClient;
        /// <summary>
        /// Remote directory that holds InstConfig.ini. Paths are built by appending
        /// "/InstConfig.ini", so a trailing slash here would give a double slash.
        /// </summary>
        private string _SapiDir;
        /// <summary>
        /// Remote protocol directory. Upload and delete build paths as _protocolDir + "/" + file
        /// name, while refresh lists the directory directly.
        /// </summary>
        private string _protocolDir;
        private string _selectedProtocolPath;
        private double LMgateTimeShift;
        private double HMgateTimeShift;
        private double LMgatefactor;
        private double HMgatefactor;

        /// <summary>
        /// Protocols found on the instrument by the last refresh. These entries have no local
        /// FilePath.
        /// </summary>
        private List<Protocol> Protocols_list_available = new List<Protocol>();
        /// <summary>
        /// Local files added through Add Protocol. Refresh clears this list, including the refresh
        /// that runs after an upload, so added entries do not survive it.
        /// </summary>
        private List<Protocol> Protocols_list_new = new List<Protocol>();
        /// <summary>
        /// Calibration blocks last parsed from InstConfig.ini. readconfig and Set_calibration_Click
        /// replace the whole list, and listBox_protocol_SelectedIndexChanged searches it.
        /// </summary>
        private List<Calibration> calibrations = new List<Calibration>();
        /// <summary>
        /// Stores the clients and directories only. No remote call happens until the Load event
        /// runs readconfig.
        /// </summary>
        public UploadProtocol(SshClient sshClient, SftpClient sftpClient, string SapiDir, string ProtocolDir)
        {
            InitializeComponent();
            _sshClient = sshClient;
            _sftpClient = sftpClient;
            _SapiDir = SapiDir;
            _protocolDir = ProtocolDir;
        }


        /// <summary>
        /// When the custom-setting flag is set, the form and its caption boxes take the shared
        /// color. Calibrations are then loaded, but the protocol list box stays empty until Refresh
        /// is clicked.
        /// </summary>
        private void UploadProtocol_Load(object sender, EventArgs e)
        {
            if (MainForm.GlobalFormSetting.enableCustomSettingsForBRAROVIO)
            {
                this.Icon = Resources.GroundTem_Connect_icon;
                this.BackColor = MainForm.GlobalFormSetting.BRAROVIO_color;
                this.richTextBox1.BackColor = MainForm.GlobalFormSetting.BRAROVIO_color;
                this.textBox1.BackColor = MainForm.GlobalFormSetting.BRAROVIO_color;
                this.textBox2.BackColor = MainForm.GlobalFormSetting.BRAROVIO_color;
                this.textBox3.BackColor = MainForm.GlobalFormSetting.BRAROVIO_color;
                this.textBox4.BackColor = MainForm.GlobalFormSetting.BRAROVIO_color;
                this.textBox5.BackColor = MainForm.GlobalFormSetting.BRAROVIO_color;
                this.textBox6.BackColor = MainForm.GlobalFormSetting.BRAROVIO_color;
            }
            readconfig();
        }

        /// <summary>
        /// The calibration ID is read once, when the file is added, so later edits to the local
        /// file are not seen. A null ID, from a missing key or a read error, still lets the
        /// protocol be added.
        /// </summary>
        private void select_Protocol_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "STS Protocol Files (*.sts)|*.sts";
                openFileDialog.Title = "Select Protocol File";
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    string selectedFilePath = openFileDialog.FileName;
                    string fileName = Path.GetFileName(selectedFilePath);

                    // Fetch the CalibrationID from the selected file
                    string calibrationID = GetCalibrationID(selectedFilePath);

                    // Create a new Protocol object and add it to its list and the list box

                    Protocol newProtocol = new Protocol(fileName, calibrationID, selectedFilePath);
                    // Selecting the new entry raises SelectedIndexChanged, so the calibration
                    // boxes are refilled right away.
                    Protocols_list_new.Add(newProtocol);
                    listBox_protocol.Items.Add(fileName);
                    listBox_protocol.SelectedItem = fileName;
                }
            }
        }

        /// <summary>
        /// A selected name counts as remote when it is in Protocols_list_available, even if a new
        /// entry with the same name also exists. Only remote names cause SFTP deletes; new names
        /// are only dropped from the local list.
        /// </summary>
        private void bt_remove_Click(object sender, EventArgs e)
        {

            if (listBox_protocol.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select one or more protocols to remove.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            List<string> selectedProtocolsToRemove = new List<string>();
            List<string> newProtocolsToRemove = new List<string>();

            // Categorize selected protocols into remote and local
            foreach (var selectedItem in listBox_protocol.SelectedItems)
            {
                string selectedProtocol = selectedItem.ToString();
                if (Protocols_list_available.FirstOrDefault(p => p.FileName == selectedProtocol) != null)
                {
                    selectedProtocolsToRemove.Add(selectedProtocol);
                }
                else if (Protocols_list_new.FirstOrDefault(p => p.FileName == selectedProtocol) != null)
                {
                    newProtocolsToRemove.Add(selectedProtocol);
                }
            }

            var confirmationMessage = new StringBuilder();
            confirmationMessage.Append("You have selected the following protocols to remove:\n\n");

            if (selectedProtocolsToRemove.Any())
            {
                confirmationMessage.Append("From Instrument:\n");
                confirmationMessage.Append(string.Join("\n", selectedProtocolsToRemove));
                confirmationMessage.Append("\n\n");
            }

            if (newProtocolsToRemove.Any())
            {
                confirmationMessage.Append("New Protocols (not uploaded yet):\n");
                confirmationMessage.Append(string.Join("\n", newProtocolsToRemove));
                confirmationMessage.Append("\n\n");
            }

            confirmationMessage.Append("Are you sure you want to remove these protocols?");

            DialogResult result = MessageBox.Show(confirmationMessage.ToString(), "Confirm Protocol Removal", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

            // Remote deletes run first. The local-only removals and the list box updates happen
            // only after every delete has succeeded.
            if (result == DialogResult.Yes)
            {
                try
                {
                    foreach (var protocol in selectedProtocolsToRemove)
                    {
                        // The list box shows bare file names, so joining one to the directory
                        // targets exactly the listed remote file.
                        string remoteFilePath = _protocolDir + "/" + protocol;
                        // Each deletion runs before its list entry is removed. If a DeleteFile call
                        // throws, files already deleted stay gone, and the list box is rebuilt from
                        // the lists, which still hold every protocol that was not removed.
                        _sftpClient.DeleteFile(remoteFilePath);
                        Protocols_list_available.RemoveAll(p => p.FileName == protocol);
                    }
                }
                catch (Exception ex)
                {
                    // Rebuilding from the lists shows every protocol still held, including the new
                    // ones, because Protocols_list_new has not been touched yet.
                    DisplayProtocolsInListBox();
                    MessageBox.Show("Failed to remove the protocols: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                foreach (var protocol in newProtocolsToRemove)
                {
                    // Remove from local list
                    Protocols_list_new.RemoveAll(p => p.FileName == protocol);
                }
                // Items.Remove takes out one matching string per name. The lists were updated
                // before this, so a later rebuild agrees with the box.
                foreach (var protocol in selectedProtocolsToRemove.Concat(newProtocolsToRemove))
                {
                    listBox_protocol.Items.Remove(protocol);
                }


                MessageBox.Show("Selected protocols have been removed.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

        }

        /// <summary>
        /// Scans a local file for the first Calibration_ID key after a [RxTxSpecs] line and returns
        /// its trimmed value, or null. Example: "Calibration_ID = 3" splits into two parts and
        /// returns "3", while a line with two '=' signs gives three parts and is passed over. On a
        /// read error it shows a message and returns null.
        /// </summary>
        private string GetCalibrationID(string filePath)
        {
            try
            {
                // Read the file and find the "Calibration_ID" under [RxTxSpecs]
                string[] lines = System.IO.File.ReadAllLines(filePath);
                bool inRxTxSpecsSection = false;

                foreach (string line in lines)
                {
                    if (line.Trim() == "[RxTxSpecs]")
                    {
                        inRxTxSpecsSection = true;
                        continue;
                    }

                    // The key match is case-sensitive and limited to this section, unlike
                    // FetchCalibrationIDFromRemoteFile, which ignores case and sections.
                    if (inRxTxSpecsSection && line.Trim().StartsWith("Calibration_ID"))
                    {
                        string[] parts = line.Split('=');
                        if (parts.Length == 2)
                        {
                            return parts[1].Trim();
                        }
                    }

                    // Break if we encounter another section start (e.g., a new section header)
                    if (inRxTxSpecsSection && line.StartsWith("["))
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error reading the file: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return null;
        }

        /// <summary>
        /// Runs at load and after each refresh. When the client is null or disconnected it does
        /// nothing, and calibrations stays as it was.
        /// </summary>
        private void readconfig()
        {
            if (_sftpClient != null && _sftpClient.IsConnected)
            {

                try
                {
                    string instConfigPath = _SapiDir + "/InstConfig.ini";


                    string configContent;
                    using (var stream = new MemoryStream())
                    {
                        _sftpClient.DownloadFile(instConfigPath, stream);
                        // ToArray copies the whole buffer whatever the stream position is, so no
                        // rewind is needed here, unlike in FetchRemoteFileContent.
                        configContent = Encoding.UTF8.GetString(stream.ToArray());
                    }
                    // On a parse or download error the previous calibrations stay.
                    calibrations = ParseInstConfig(configContent, out _);

                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error reading InstConfig.ini: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

        }

        /// <summary>
        /// Downloads the whole remote file into memory and decodes it with StreamReader. The reader
        /// detects a byte order mark and otherwise reads the bytes as UTF-8.
        /// </summary>
        private string FetchRemoteFileContent(SftpClient sftpClient, string filePath)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                sftpClient.DownloadFile(filePath, memoryStream); // Download the file from the instrument
                // DownloadFile leaves the position at the end of the written data. Without this
                // reset the reader would return an empty string.
                memoryStream.Position = 0; // Reset the stream position before reading

                using (StreamReader reader = new StreamReader(memoryStream))
                {
                    return reader.ReadToEnd(); // Return the file contents as a string
                }
            }
        }

        /// <summary>
        /// Turns seconds into the text used in the boxes and the ini file. For example, 1.5e-6
        /// becomes 1.5, is formatted as "1.50" and is returned as "1.50e-6". Two decimals round to
        /// 0.01 microsecond, so 1.234e-6 shows as "1.23e-6", and double.Parse reads the text back
        /// as seconds.
        /// </summary>
        private string ConvertToE6(double value)
        {
            //Convert the value in seconds to micro - seconds (multiply by 10 ^ 6), format it to 2 decimal places, and then append "e-6"
            return (value * 1e6).ToString("0.00", CultureInfo.InvariantCulture) + "e-6";
        }

        /// <summary>
        /// Only a blank ID box stops the method early. Any box that does not parse, "N/A" included,
        /// throws inside the try and ends in the failure message before anything is downloaded.
        /// </summary>
        private void Set_calibration_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(textbox_CalibrationID.Text))
            {
                MessageBox.Show("Enter the calibration ID first", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // With the invariant culture a decimal point is required, and exponent text such
                // as "1.50e-6" is read as 0.0000015 seconds.
                double newLMgateTimeShift = double.Parse(textbox_lmtimeshift.Text, CultureInfo.InvariantCulture);
                double newHMgateTimeShift = double.Parse(textbox_hmtimeshift.Text, CultureInfo.InvariantCulture);
                double newLMdataFactor = double.Parse(textbox_lmdatafactor.Text, CultureInfo.InvariantCulture);
                double newHMdataFactor = double.Parse(textbox_hmdatafactor.Text, CultureInfo.InvariantCulture);
                // The range checks run before any remote call, so declining a warning leaves
                // InstConfig.ini untouched.
                if (!ValidateAndProceed(newLMgateTimeShift, newHMgateTimeShift, newLMdataFactor, newHMdataFactor))
                {
                    return; // Exit if the user chooses not to continue
                }
                // Fetch the InstConfig.ini from the instrument

                string instConfigPath = _SapiDir + "/InstConfig.ini";
                string configContent;
                using (var stream = new MemoryStream())
                {
                    // The file is downloaded fresh instead of reusing the cached calibrations, so
                    // the header and any blocks changed since load are kept.
                    _sftpClient.DownloadFile(instConfigPath, stream);
                    configContent = Encoding.UTF8.GetString(stream.ToArray());
                }

                // Parse the config and update the appropriate calibration block
                calibrations = ParseInstConfig(configContent, out string header);
                // The ID comes from the text box. Selection fills the box from the protocol's
                // Calibration_ID, but the user may edit it, and a value that is not an integer
                // throws into the catch.
                int requestedCalibrationID = int.Parse(textbox_CalibrationID.Text);
                // Ensure that calibrations are sequential, filling in missing ones with default values
                calibrations = EnsureSequentialCalibrations(calibrations, requestedCalibrationID);

                // Find the requested calibration block
                Calibration calibrationToUpdate = calibrations.FirstOrDefault(c => c.CalibrationID == requestedCalibrationID);
                // Only a negative ID misses here. In that case the file is still rewritten, with
                // gaps filled and no values changed.
                if (calibrationToUpdate != null)
                {
                    // Update the requested calibration
                    calibrationToUpdate.LM_GateTimeShift = newLMgateTimeShift;
                    calibrationToUpdate.LM_DataFactor = newLMdataFactor;
                    calibrationToUpdate.HM_GateTimeShift = newHMgateTimeShift;
                    calibrationToUpdate.HM_DataFactor = newHMdataFactor;
                }

                // Write the updated config back in the sequential format
                string updatedConfigContent = WriteInstConfig(calibrations, header);

                // Upload the updated config back to the instrument
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(updatedConfigContent)))
                {
                    // Passing true allows the existing remote file to be overwritten. calibrations
                    // now holds the new values at full precision, while the file holds them
                    // rounded by WriteInstConfig.
                    _sftpClient.UploadFile(stream, instConfigPath,true);
                }

                MessageBox.Show("Calibration settings updated successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to update calibration settings: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Each value outside its range gets its own prompt, in the order LM shift, HM shift, LM
        /// factor, HM factor. Answering No to any prompt returns false at once, while Yes moves on
        /// to the next check. The bounds are inclusive, so 2e-6 and 0.5 pass without a prompt,
        /// whereas 3e-6 and 0.4 would each prompt.
        /// </summary>
        private bool ValidateAndProceed(double newLMgateTimeShift, double newHMgateTimeShift, double newLMdataFactor, double newHMdataFactor)
        {
            // LM Gate Time Shift check
            if (newLMgateTimeShift > 2e-6 || newLMgateTimeShift < -2e-6)
            {

                DialogResult result = MessageBox.Show("LM Gate Time Shift is out of the acceptable range (-2e-6 to 2e-6). Do you want to continue?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result == DialogResult.No)
                {
                    return false;
                }
            }

            // HM Gate Time Shift check
            if (newHMgateTimeShift > 2e-6 || newHMgateTimeShift < -2e-6)
            {
                DialogResult result = MessageBox.Show("HM Gate Time Shift is out of the acceptable range (-2e-6 to 2e-6). Do you want to continue?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result == DialogResult.No)
                {
                    return false;
                }
            }

            // LM Data Factor check
            if (newLMdataFactor > 1.5 || newLMdataFactor < 0.5)
            {
                DialogResult result = MessageBox.Show("LM Data Factor is out of the acceptable range (0.5 to 1.5). Do you want to continue?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result == DialogResult.No)
                {
                    return false;
                }
            }

            // HM Data Factor check
            if (newHMdataFactor > 1.5 || newHMdataFactor < 0.5)
            {
                DialogResult result = MessageBox.Show("HM Data Factor is out of the acceptable range (0.5 to 1.5). Do you want to continue?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result == DialogResult.No)
                {
                    return false;
                }
            }

            return true; // All validations passed or user chose to continue
        }

        /// <summary>
        /// Only selected entries that are in Protocols_list_new are considered, and selected
        /// remote-only entries are ignored. If even one new entry's name already exists remotely,
        /// the whole upload stops before any file is sent.
        /// </summary>
        private void bt_uploadProtocol_Click(object sender, EventArgs e)
        {
            if (!_sftpClient.IsConnected)
            {
                MessageBox.Show("Instrument is not connected. Please connect first.", "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (listBox_protocol.SelectedItems.Count == 0)
            {
                MessageBox.Show("No protocols selected for this operation.", "Select Protocols First", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                var protocolsToUpload = new List<Protocol>();
                var existingProtocols = new List<string>();

                // Categorize selected protocols into new or existing
                foreach (var selectedItem in listBox_protocol.SelectedItems)
                {
                    string protocolFileName = selectedItem.ToString();
                    var newProtocol = Protocols_list_new.FirstOrDefault(p => p.FileName == protocolFileName);

                    if (newProtocol != null)
                    {
                        // Check if protocol already exists on instrument
                        if (Protocols_list_available.Any(p => p.FileName == protocolFileName))
                        {
                            existingProtocols.Add(protocolFileName);
                        }
                        else
                        {
                            protocolsToUpload.Add(newProtocol);
                        }
                    }
                }

                // Check if any selected protocols already exist
                if (existingProtocols.Any())
                {
                    MessageBox.Show($"The following protocols already exist on the instrument:\n{string.Join("\n", existingProtocols)}\n\nUpload aborted. Please remove these protocols if you want to upload new versions.", "Upload Aborted", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Confirm upload only if there are protocols to upload
                if (protocolsToUpload.Any())
                {
                    var confirmResult = MessageBox.Show($"You have selected to upload the following new protocols:\n{string.Join("\n", protocolsToUpload.Select(p => p.FileName))}\n\nDo you want to upload these protocols?", "Confirm Protocol Upload", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                    if (confirmResult == DialogResult.Yes)
                    {
                        // Files are sent one at a time with overwrite allowed. An SFTP error ends
                        // the loop in the catch below, which leaves the earlier files uploaded and
                        // skips the refresh.
                        foreach (var protocol in protocolsToUpload)
                        {
                            // A local file that has vanished since it was added stops the upload
                            // with an error; the files before it stay uploaded.
                            if (System.IO.File.Exists(protocol.FilePath))
                            {
                                using (var fileStream = new System.IO.FileStream(protocol.FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                                {
                                    string remoteFilePath = _protocolDir + "/" + protocol.FileName;
                                    _sftpClient.UploadFile(fileStream, remoteFilePath, true); // Upload the file
                                }
                            }
                            else
                            {
                                throw new FileNotFoundException("Could not find " + protocol.FilePath, protocol.FilePath);
                            }
                        }
                        MessageBox.Show("All selected new protocols have been uploaded successfully. Please verify using Android/iOS App that protocols are listed", "Upload Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {
                    MessageBox.Show("No new protocols were selected for upload. Use Add protocol option to add a new Protocol for upload", "No Protocols to Upload", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                // This refresh runs after an upload, a declined confirmation or a selection with
                // no new entries. It clears Protocols_list_new, so uploaded files reappear as
                // remote entries and other added files leave the list.
                bt_refresh_Click(sender, e);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to upload the files: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Attached to richTextBox1.TextChanged in InitializeComponent, so deleting this method
        /// also means removing that event line.
        /// </summary>
        private void richTextBox1_TextChanged(object sender, EventArgs e)
        {

        }

        // This function parses the InstConfig.ini and returns a list of calibration blocks
        private List<Calibration> ParseInstConfig(string configContent, out string header)
        {
            // The local list shadows the field, so parsing never changes the form's calibrations.
            // The caller decides whether to assign the result.
            var calibrations = new List<Calibration>();
            header = string.Empty;
            try
            {
                bool inCalibrationSection = false;

                Calibration currentCalibration = null;
                // Splitting on both '\n' and '\r' with empty entries removed treats CRLF and LF
                // files alike. It also drops blank lines, so the header comes back without them.
                foreach (var line in configContent.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var trimmedLine = line.Trim();

                    // Capture the entire header (everything before the first [Calibration_X])
                    if (!inCalibrationSection && !trimmedLine.StartsWith("[Calibration_"))
                    {
                        // The untrimmed line is kept and always ends with "\n", whatever line
                        // ending the file used.
                        header += line + "\n";
                        continue;
                    }

                    // Start parsing when we hit a [Calibration_X] block
                    if (trimmedLine.StartsWith("[Calibration_"))
                    {

                        // A block is stored only when the next header starts, or after the loop
                        // for the last one, so each block collects its keys before it is added.
                        if (currentCalibration != null)
                        {
                            calibrations.Add(currentCalibration);
                        }
                        inCalibrationSection = true;
                        // Extract the Calibration ID from the header
                        if (int.TryParse(trimmedLine.Substring(13, trimmedLine.Length - 14), out int calibrationID))
                        {
                            // A new block starts with shifts of 0 and factors of 1 from the
                            // Calibration defaults. Those values stay if the block lacks a key.
                            currentCalibration = new Calibration { CalibrationID = calibrationID };
                        }
                    }
                    // Parse the calibration parameters only if we're in the calibration section
                    else if (currentCalibration != null && inCalibrationSection)
                    {
                        if (trimmedLine.StartsWith("LM_GateTimeShift="))
                        {
                            // Split('=')[1] takes the text after the first '=', so
                            // "LM_GateTimeShift=1.50e-6" yields 1.5e-6. A bad number throws and is
                            // rethrown below as a FormatException.
                            currentCalibration.LM_GateTimeShift = double.Parse(trimmedLine.Split('=')[1].Trim(), CultureInfo.InvariantCulture);
                        }
                        else if (trimmedLine.StartsWith("LM_DataFactor="))
                        {
                            currentCalibration.LM_DataFactor = double.Parse(trimmedLine.Split('=')[1].Trim(), CultureInfo.InvariantCulture);
                        }
                        else if (trimmedLine.StartsWith("HM_GateTimeShift="))
                        {
                            currentCalibration.HM_GateTimeShift = double.Parse(trimmedLine.Split('=')[1].Trim(), CultureInfo.InvariantCulture);
                        }
                        else if (trimmedLine.StartsWith("HM_DataFactor="))
                        {
                            currentCalibration.HM_DataFactor = double.Parse(trimmedLine.Split('=')[1].Trim(), CultureInfo.InvariantCulture);
                        }
                    }
                }

                // Add the last processed calibration if any
                if (currentCalibration != null)
                {
                    calibrations.Add(currentCalibration);
                }
            }
            catch (Exception ex)
            {
                // The callers show the error. A partial list would let Set_calibration_Click write
                // defaults over the blocks after the bad line.
                throw new FormatException($"Error parsing InstConfig.ini: {ex.Message}", ex);
            }

            return calibrations;
        }


        // Ensures calibrations are sequentially present, filling in gaps and preserving any extra calibrations
        private List<Calibration> EnsureSequentialCalibrations(List<Calibration> calibrations, int requestedCalibrationID)
        {
            // Example: IDs 0, 2 and 5 with 3 requested give a maximum of 5 and blocks 0 to 5,
            // where 1, 3 and 4 are new defaults. An empty list with 2 requested gives 0, 1 and 2.
            // IDs below 0 are not copied, and when two blocks share an ID only the first one
            // parsed is kept, because OrderBy is stable and FirstOrDefault takes it.
            var sequentialCalibrations = new List<Calibration>();

            // Sort the calibrations by Calibration ID to preserve the order
            calibrations = calibrations.OrderBy(c => c.CalibrationID).ToList();

            // Find the highest Calibration ID to know how far to fill sequentially
            int maxCalibrationID = Math.Max(calibrations.Select(c => c.CalibrationID).DefaultIfEmpty(requestedCalibrationID).Max(), requestedCalibrationID);

            // Add sequential calibrations starting from 0 and preserve any extras
            for (int i = 0; i <= maxCalibrationID; i++)
            {
                var existingCalibration = calibrations.FirstOrDefault(c => c.CalibrationID == i);

                if (existingCalibration != null)
                {
                    // Add existing calibration block (even if it's beyond the highest requestedCalibrationID)
                    sequentialCalibrations.Add(existingCalibration);
                }
                else
                {
                    // If missing, fill with default values
                    sequentialCalibrations.Add(new Calibration
                    {
                        CalibrationID = i,
                        LM_GateTimeShift = 0.0,
                        LM_DataFactor = 1.0,
                        HM_GateTimeShift = 0.0,
                        HM_DataFactor = 1.0
                    });
                }
            }

            return sequentialCalibrations;
        }


        // Writes the updated list of calibration blocks back into the InstConfig.ini format with sequential IDs
        private string WriteInstConfig(List<Calibration> calibrations, string header)
        {
            // The output is the header, then for each block a [Calibration_N] line, the four keys
            // and a blank line. AppendLine writes Environment.NewLine, while the header's lines
            // end in "\n".
            var configContent = new StringBuilder();
            configContent.Append(header); // Append the header (the file version)

            foreach (var calibration in calibrations)
            {
                configContent.AppendLine($"[Calibration_{calibration.CalibrationID}]");
                // Shifts are written in the same form as ConvertToE6, so 2.5e-7 becomes "0.25e-6"
                // and ParseInstConfig reads it back as seconds. Factors are rounded to three
                // decimals, so 0.9996 is written as "1.000".
                configContent.AppendLine($"LM_GateTimeShift=" + (calibration.LM_GateTimeShift * 1e6).ToString("0.00", CultureInfo.InvariantCulture) + "e-6");
                configContent.AppendLine($"LM_DataFactor=" + calibration.LM_DataFactor.ToString("0.000", CultureInfo.InvariantCulture));
                configContent.AppendLine($"HM_GateTimeShift=" + (calibration.HM_GateTimeShift * 1e6).ToString("0.00", CultureInfo.InvariantCulture) + "e-6");
                configContent.AppendLine($"HM_DataFactor=" + calibration.HM_DataFactor.ToString("0.000", CultureInfo.InvariantCulture));
                configContent.AppendLine(); // Add a blank line between calibration blocks
            }

            return configContent.ToString();
        }

        private void textbox_selectedprotocol_TextChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Both protocol lists are cleared first, so a refresh drops any added files not yet
        /// uploaded. Each remote file is downloaded in full to read its Calibration_ID. An error on
        /// any file ends the loop in the catch, leaving only the files listed so far.
        /// </summary>
        private void bt_refresh_Click(object sender, EventArgs e)
        {

            // Clear existing protocols to avoid duplicates
            listBox_protocol.Items.Clear();
            Protocols_list_available.Clear();
            Protocols_list_new.Clear();
            if (_sftpClient.IsConnected)
            {

                try
                {
                    // Fetch the list of files from the remote directory
                    var files = _sftpClient.ListDirectory(_protocolDir);
                    foreach (var file in files)
                    {
                        // Ignore directories and only process files
                        if (!file.IsDirectory && !file.IsSymbolicLink)
                        {
                            string fileName = file.Name;

                            // Fetch the CalibrationID from the remote file
                            string calibrationID = FetchCalibrationIDFromRemoteFile(file.FullName);

                            // Create a new Protocol object and add it to its list and the list box
                            Protocols_list_available.Add(new Protocol(fileName, calibrationID));
                            listBox_protocol.Items.Add(fileName);
                        }
                    }

                    // This check runs after the loop, so an empty directory and a directory
                    // holding only subfolders give the same message.
                    if (Protocols_list_available.Count == 0)
                    {
                        MessageBox.Show("No protocol files found in the directory.", "No Files", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to retrieve files from the remote directory: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show("Instrument is not connected. Please connect first.", "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Calibrations are reloaded so that selection lookups match the current
            // InstConfig.ini. The list box is then rebuilt from the lists, replacing the items
            // added in the loop.
            readconfig();

            // Display list of protocol
            DisplayProtocolsInListBox();
        }

        /// <summary>
        /// Remote names are added first, but the list box is Sorted, so names appear in
        /// alphabetical order. A name present in both lists appears twice.
        /// </summary>
        private void DisplayProtocolsInListBox()
        {
            listBox_protocol.Items.Clear();

            // Add all available protocols to the list box
            foreach (var protocol in Protocols_list_available)
            {
                listBox_protocol.Items.Add(protocol.FileName);
            }

            // Add all new protocols to the list box
            foreach (var protocol in Protocols_list_new)
            {
                listBox_protocol.Items.Add(protocol.FileName);
            }
        }

        /// <summary>
        /// Returns the trimmed value after '=' from the first line, in any section, that starts
        /// with Calibration_ID in any letter case. If that line does not have exactly one '=', it
        /// returns null without looking further. A download error goes up to bt_refresh_Click's
        /// catch.
        /// </summary>
        private string FetchCalibrationIDFromRemoteFile(string remoteFileName)
        {
            string remoteCalibrationID = null;

            // Fetch the content of the specific remote file
            string fileContent = FetchRemoteFileContent(_sftpClient, remoteFileName);

            if (!string.IsNullOrEmpty(fileContent))
            {
                // Parse the file content to find the CalibrationID
                foreach (var line in fileContent.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (line.Trim().StartsWith("Calibration_ID", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] parts = line.Split('=');
                        if (parts.Length == 2)
                        {
                            remoteCalibrationID = parts[1].Trim();
                        }
                        break; // Exit loop at the first Calibration_ID line
                    }
                }
            }

            return remoteCalibrationID;
        }

        /// <summary>
        /// With several items selected, SelectedItem is the first selected one in list order, so
        /// the boxes show that protocol. A null Calibration_ID puts "N/A" in the ID box, which Set
        /// Calibration cannot parse and reports as a failure.
        /// </summary>
        private void listBox_protocol_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listBox_protocol.SelectedIndex == -1) return;

            string selectedProtocolFile = listBox_protocol.SelectedItem.ToString();
            Protocol selectedProtocol = Protocols_list_available.FirstOrDefault(p => p.FileName == selectedProtocolFile)
                                     ?? Protocols_list_new.FirstOrDefault(p => p.FileName == selectedProtocolFile);

            if (selectedProtocol == null) return;

            // Retrieve the Calibration ID from the selected protocol
            textbox_CalibrationID.Text = selectedProtocol.CalibrationID ?? "N/A";

            // Find the calibration using the Calibration ID
            Calibration selectedCalibration = calibrations.FirstOrDefault(c => c.CalibrationID.ToString() == selectedProtocol.CalibrationID);
            if (selectedCalibration != null)
            {
                // The shifts use the "x.xxe-6" form and the factors three decimals, the same
                // formats WriteInstConfig uses.
                textbox_lmtimeshift.Text = ConvertToE6(selectedCalibration.LM_GateTimeShift);
                textbox_hmtimeshift.Text= ConvertToE6(selectedCalibration.HM_GateTimeShift);
                textbox_lmdatafactor.Text = selectedCalibration.LM_DataFactor.ToString("0.000", CultureInfo.InvariantCulture);
                textbox_hmdatafactor.Text = selectedCalibration.HM_DataFactor.ToString("0.000", CultureInfo.InvariantCulture);
            }
            else
            {
                // Handle case where Calibration ID is not found
                textbox_lmtimeshift.Text = "N/A";
                textbox_hmtimeshift.Text = "N/A";
                textbox_lmdatafactor.Text = "N/A";
                textbox_hmdatafactor.Text = "N/A";
                // A protocol with no ID, or an ID with no block, shows this error on every
                // selection change. That includes the selection made in code when a file is added.
                MessageBox.Show("Calibration ID found in this protocol does not have calibration parameters in the instrument Please set the calibration parameters", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Disposes only the designer components. The SSH and SFTP clients passed to the
        /// constructor are left for the caller.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls and attaches each button's Click handler and the list box's
        /// SelectedIndexChanged handler. The list box is Sorted and allows extended
        /// multi-selection, which the remove and upload handlers rely on when they walk
        /// SelectedItems.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UploadProtocol));
            this.select_Protocol = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.textbox_CalibrationID = new System.Windows.Forms.TextBox();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.textBox3 = new System.Windows.Forms.TextBox();
            this.textBox4 = new System.Windows.Forms.TextBox();
            this.textBox5 = new System.Windows.Forms.TextBox();
            this.textBox6 = new System.Windows.Forms.TextBox();
            this.textbox_lmtimeshift = new System.Windows.Forms.TextBox();
            this.textbox_lmdatafactor = new System.Windows.Forms.TextBox();
            this.textbox_hmtimeshift = new System.Windows.Forms.TextBox();
            this.textbox_hmdatafactor = new System.Windows.Forms.TextBox();
            this.Set_calibration = new System.Windows.Forms.Button();
            this.bt_uploadProtocol = new System.Windows.Forms.Button();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.bt_refresh = new System.Windows.Forms.Button();
            this.Calibration_group = new System.Windows.Forms.GroupBox();
            this.bt_remove = new System.Windows.Forms.Button();
            this.listBox_protocol = new System.Windows.Forms.ListBox();
            this.Calibration_group.SuspendLayout();
            this.SuspendLayout();
            // 
            // select_Protocol
            // 
            this.select_Protocol.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.select_Protocol.Location = new System.Drawing.Point(47, 457);
            this.select_Protocol.Name = "select_Protocol";
            this.select_Protocol.Size = new System.Drawing.Size(141, 36);
            this.select_Protocol.TabIndex = 0;
            this.select_Protocol.Text = "Add Protocol";
            this.select_Protocol.UseVisualStyleBackColor = true;
            this.select_Protocol.Click += new System.EventHandler(this.select_Protocol_Click);
            // 
            // textBox1
            // 
            this.textBox1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(70)))), ((int)(((byte)(150)))), ((int)(((byte)(175)))));
            this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox1.ForeColor = System.Drawing.Color.White;
            this.textBox1.Location = new System.Drawing.Point(57, 98);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(95, 15);
            this.textBox1.TabIndex = 2;
            this.textBox1.Text = "Calibration ID ";
            // 
            // textbox_CalibrationID
            // 
            this.textbox_CalibrationID.Location = new System.Drawing.Point(252, 98);
            this.textbox_CalibrationID.Name = "textbox_CalibrationID";
            this.textbox_CalibrationID.Size = new System.Drawing.Size(94, 20);
            this.textbox_CalibrationID.TabIndex = 3;
            // 
            // textBox2
            // 
            this.textBox2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(70)))), ((int)(((byte)(150)))), ((int)(((byte)(175)))));
            this.textBox2.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox2.ForeColor = System.Drawing.Color.White;
            this.textBox2.Location = new System.Drawing.Point(57, 52);
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new System.Drawing.Size(321, 19);
            this.textBox2.TabIndex = 4;
            this.textBox2.Text = "Verify the following calibration parameters ";
            // 
            // textBox3
            // 
            this.textBox3.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(70)))), ((int)(((byte)(150)))), ((int)(((byte)(175)))));
            this.textBox3.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox3.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox3.ForeColor = System.Drawing.Color.White;
            this.textBox3.Location = new System.Drawing.Point(57, 140);
            this.textBox3.Name = "textBox3";
            this.textBox3.Size = new System.Drawing.Size(142, 15);
            this.textBox3.TabIndex = 5;
            this.textBox3.Text = "LM Gate Time Shift";
            // 
            // textBox4
            // 
            this.textBox4.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(70)))), ((int)(((byte)(150)))), ((int)(((byte)(175)))));
            this.textBox4.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox4.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox4.ForeColor = System.Drawing.Color.White;
            this.textBox4.Location = new System.Drawing.Point(57, 177);
            this.textBox4.Name = "textBox4";
            this.textBox4.Size = new System.Drawing.Size(95, 15);
            this.textBox4.TabIndex = 6;
            this.textBox4.Text = "LM Data Factor";
            // 
            // textBox5
            // 
            this.textBox5.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(70)))), ((int)(((byte)(150)))), ((int)(((byte)(175)))));
            this.textBox5.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox5.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox5.ForeColor = System.Drawing.Color.White;
            this.textBox5.Location = new System.Drawing.Point(57, 243);
            this.textBox5.Name = "textBox5";
            this.textBox5.Size = new System.Drawing.Size(95, 15);
            this.textBox5.TabIndex = 8;
            this.textBox5.Text = "HM Data Factor";
            // 
            // textBox6
            // 
            this.textBox6.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(70)))), ((int)(((byte)(150)))), ((int)(((byte)(175)))));
            this.textBox6.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox6.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox6.ForeColor = System.Drawing.Color.White;
            this.textBox6.Location = new System.Drawing.Point(57, 211);
            this.textBox6.Name = "textBox6";
            this.textBox6.Size = new System.Drawing.Size(131, 15);
            this.textBox6.TabIndex = 7;
            this.textBox6.Text = "HM GateTime Shift";
            // 
            // textbox_lmtimeshift
            // 
            this.textbox_lmtimeshift.Location = new System.Drawing.Point(252, 135);
            this.textbox_lmtimeshift.Name = "textbox_lmtimeshift";
            this.textbox_lmtimeshift.Size = new System.Drawing.Size(94, 20);
            this.textbox_lmtimeshift.TabIndex = 9;
            this.textbox_lmtimeshift.Text = "0.00e-6";
            // 
            // textbox_lmdatafactor
            // 
            this.textbox_lmdatafactor.Location = new System.Drawing.Point(252, 169);
            this.textbox_lmdatafactor.Name = "textbox_lmdatafactor";
            this.textbox_lmdatafactor.Size = new System.Drawing.Size(94, 20);
            this.textbox_lmdatafactor.TabIndex = 10;
            this.textbox_lmdatafactor.Text = "1.00";
            // 
            // textbox_hmtimeshift
            // 
            this.textbox_hmtimeshift.Location = new System.Drawing.Point(252, 203);
            this.textbox_hmtimeshift.Name = "textbox_hmtimeshift";
            this.textbox_hmtimeshift.Size = new System.Drawing.Size(94, 20);
            this.textbox_hmtimeshift.TabIndex = 11;
            this.textbox_hmtimeshift.Text = "0.00e-6";
            // 
            // textbox_hmdatafactor
            // 
            this.textbox_hmdatafactor.Location = new System.Drawing.Point(252, 242);
            this.textbox_hmdatafactor.Name = "textbox_hmdatafactor";
            this.textbox_hmdatafactor.Size = new System.Drawing.Size(94, 20);
            this.textbox_hmdatafactor.TabIndex = 12;
            this.textbox_hmdatafactor.Text = "1.00";
            // 
            // Set_calibration
            // 
            this.Set_calibration.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Set_calibration.Location = new System.Drawing.Point(57, 334);
            this.Set_calibration.Name = "Set_calibration";
            this.Set_calibration.Size = new System.Drawing.Size(279, 36);
            this.Set_calibration.TabIndex = 13;
            this.Set_calibration.Text = "Set Calibration Parameters ";
            this.Set_calibration.UseVisualStyleBackColor = true;
            this.Set_calibration.Click += new System.EventHandler(this.Set_calibration_Click);
            // 
            // bt_uploadProtocol
            // 
            this.bt_uploadProtocol.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bt_uploadProtocol.Location = new System.Drawing.Point(386, 457);
            this.bt_uploadProtocol.Name = "bt_uploadProtocol";
            this.bt_uploadProtocol.Size = new System.Drawing.Size(141, 36);
            this.bt_uploadProtocol.TabIndex = 14;
            this.bt_uploadProtocol.Text = "Send / Update";
            this.bt_uploadProtocol.UseVisualStyleBackColor = true;
            this.bt_uploadProtocol.Click += new System.EventHandler(this.bt_uploadProtocol_Click);
            // 
            // richTextBox1
            // 
            this.richTextBox1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(70)))), ((int)(((byte)(150)))), ((int)(((byte)(175)))));
            this.richTextBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.richTextBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.richTextBox1.ForeColor = System.Drawing.Color.White;
            this.richTextBox1.Location = new System.Drawing.Point(47, 12);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(912, 73);
            this.richTextBox1.TabIndex = 15;
            this.richTextBox1.Text = "Attention: \nUse this option to upload or remove protocols on the instrument. Please follow the guidance provided by the support team";
            this.richTextBox1.TextChanged += new System.EventHandler(this.richTextBox1_TextChanged);
            // 
            // bt_refresh
            // 
            this.bt_refresh.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bt_refresh.Location = new System.Drawing.Point(47, 91);
            this.bt_refresh.Name = "bt_refresh";
            this.bt_refresh.Size = new System.Drawing.Size(214, 36);
            this.bt_refresh.TabIndex = 17;
            this.bt_refresh.Text = "Refresh protocols";
            this.bt_refresh.UseVisualStyleBackColor = true;
            this.bt_refresh.Click += new System.EventHandler(this.bt_refresh_Click);
            // 
            // Calibration_group
            // 
            this.Calibration_group.Controls.Add(this.textBox2);
            this.Calibration_group.Controls.Add(this.textBox1);
            this.Calibration_group.Controls.Add(this.textbox_CalibrationID);
            this.Calibration_group.Controls.Add(this.textBox3);
            this.Calibration_group.Controls.Add(this.textBox4);
            this.Calibration_group.Controls.Add(this.Set_calibration);
            this.Calibration_group.Controls.Add(this.textBox6);
            this.Calibration_group.Controls.Add(this.textbox_hmdatafactor);
            this.Calibration_group.Controls.Add(this.textBox5);
            this.Calibration_group.Controls.Add(this.textbox_hmtimeshift);
            this.Calibration_group.Controls.Add(this.textbox_lmtimeshift);
            this.Calibration_group.Controls.Add(this.textbox_lmdatafactor);
            this.Calibration_group.Location = new System.Drawing.Point(553, 123);
            this.Calibration_group.Name = "Calibration_group";
            this.Calibration_group.Size = new System.Drawing.Size(397, 379);
            this.Calibration_group.TabIndex = 18;
            this.Calibration_group.TabStop = false;
            // 
            // bt_remove
            // 
            this.bt_remove.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bt_remove.Location = new System.Drawing.Point(215, 457);
            this.bt_remove.Name = "bt_remove";
            this.bt_remove.Size = new System.Drawing.Size(141, 36);
            this.bt_remove.TabIndex = 19;
            this.bt_remove.Text = "Remove";
            this.bt_remove.UseVisualStyleBackColor = true;
            this.bt_remove.Click += new System.EventHandler(this.bt_remove_Click);
            // 
            // listBox_protocol
            // 
            this.listBox_protocol.FormattingEnabled = true;
            this.listBox_protocol.Location = new System.Drawing.Point(47, 155);
            this.listBox_protocol.Name = "listBox_protocol";
            this.listBox_protocol.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.listBox_protocol.Size = new System.Drawing.Size(455, 277);
            this.listBox_protocol.Sorted = true;
            this.listBox_protocol.TabIndex = 20;
            this.listBox_protocol.SelectedIndexChanged += new System.EventHandler(this.listBox_protocol_SelectedIndexChanged);
            // 
            // UploadProtocol
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(70)))), ((int)(((byte)(150)))), ((int)(((byte)(175)))));
            this.ClientSize = new System.Drawing.Size(999, 560);
            this.Controls.Add(this.listBox_protocol);
            this.Controls.Add(this.bt_remove);
            this.Controls.Add(this.Calibration_group);
            this.Controls.Add(this.bt_refresh);
            this.Controls.Add(this.richTextBox1);
            this.Controls.Add(this.bt_uploadProtocol);
            this.Controls.Add(this.select_Protocol);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UploadProtocol";
            this.Text = "UploadProtocol";
            this.Load += new System.EventHandler(this.UploadProtocol_Load);
            this.Calibration_group.ResumeLayout(false);
            this.Calibration_group.PerformLayout();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// textBox1 to textBox6 only show caption text. The textbox_ fields hold the values the
        /// handlers read and write.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button select_Protocol;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.TextBox textbox_CalibrationID;
        private System.Windows.Forms.TextBox textBox2;
        private System.Windows.Forms.TextBox textBox3;
        private System.Windows.Forms.TextBox textBox4;
        private System.Windows.Forms.TextBox textBox5;
        private System.Windows.Forms.TextBox textBox6;
        private System.Windows.Forms.TextBox textbox_lmtimeshift;
        private System.Windows.Forms.TextBox textbox_lmdatafactor;
        private System.Windows.Forms.TextBox textbox_hmtimeshift;
        private System.Windows.Forms.TextBox textbox_hmdatafactor;
        private System.Windows.Forms.Button Set_calibration;
        private System.Windows.Forms.Button bt_uploadProtocol;
        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.Button bt_refresh;
        private System.Windows.Forms.GroupBox Calibration_group;
        private System.Windows.Forms.Button bt_remove;
        private System.Windows.Forms.ListBox listBox_protocol;

        // Stores the fetched details of a protocol
        public class Protocol
        {
            /// <summary>
            /// The file name is the key for every lookup between the list box and the two protocol
            /// lists.
            /// </summary>
            public string FileName { get; set; }
            public string CalibrationID { get; set; }
            public string FilePath { get; set; }

            /// <summary>
            /// Remote entries get no filePath. Only entries made by Add Protocol carry one, and the
            /// upload handler reads the file from it.
            /// </summary>
            public Protocol(string fileName, string calibrationID = null, string filePath = null)
            {
                FileName = fileName;
                CalibrationID = calibrationID;
                FilePath = filePath;
            }
        }

        /// <summary>
        /// One [Calibration_N] block of InstConfig.ini. Shifts are in seconds and default to 0, and
        /// factors default to 1, the same values EnsureSequentialCalibrations uses for filled gaps.
        /// </summary>
        public class Calibration
        {
            public int CalibrationID { get; set; }
            public double LM_GateTimeShift { get; set; }
            public double LM_DataFactor { get; set; } = 1.0;
            public double HM_GateTimeShift { get; set; }
            public double HM_DataFactor { get; set; } = 1.0;
        }
    }
}
