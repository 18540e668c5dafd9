using DataTransfer.Forms;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Calibration = DataTransfer.Forms.UploadProtocol.Calibration;
using Protocol = DataTransfer.Forms.UploadProtocol.Protocol;

namespace DataTransfer.Tests
{
    // Each test runs against the instrument stand-in, laid out afresh by stubs/instrument/start.
    // Message boxes and the file dialog are answered by a timer, as a user would answer them.
    public class UploadProtocolTests : IDisposable
    {
        /// <summary>
        /// Climbs from the build output folder to the first ancestor holding "stubs".
        /// </summary>
        private static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        private static readonly string ProtocolDir = ConfigurationManager.AppSettings["ProtocolDir"];
        private static readonly string InstConfigPath = ConfigurationManager.AppSettings["SapiDir"] + "/InstConfig.ini";
        private static readonly string NewSurvey = Path.Combine(Root, "stubs", "instrument", "New_Survey.sts");
        private static readonly string[] CalibrationBoxes = { "textbox_CalibrationID", "textbox_lmtimeshift", "textbox_lmdatafactor", "textbox_hmtimeshift", "textbox_hmdatafactor" };

        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, and ShowDialog and MessageBox pump
        /// messages. Ticks keep firing while a dialog blocks the test, every 50 ms.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 50 };
        /// <summary>
        /// Answers are used in the order the dialogs appear. Once the queue is empty, every dialog
        /// gets OK.
        /// </summary>
        private readonly Queue<DialogResult> _answers = new Queue<DialogResult>();
        /// <summary>
        /// Captions of answered dialogs in the order shown. Tests compare whole sequences, so an
        /// unexpected box fails them.
        /// </summary>
        private readonly List<string> _shown = new List<string>();
        private string _fileToPick;
        private Action<UploadProtocol> _onModalUploadProtocol;
        private SshClient _ssh;
        private SftpClient _sftp;
        private UploadProtocol _form;

        public UploadProtocolTests()
        {
            // A non-zero exit fails the test before anything connects, so each test starts from
            // the same files.
            using (var start = Process.Start("bash", Path.Combine(Root, "stubs", "instrument", "start")))
            {
                start.WaitForExit();
                Assert.Equal(0, start.ExitCode);
            }
            _timer.Tick += AnswerOpenDialog;
            _timer.Start();
        }

        /// <summary>
        /// The form is disposed before the clients it was given.
        /// </summary>
        public void Dispose()
        {
            _timer.Dispose();
            _form?.Dispose();
            _sftp?.Dispose();
            _ssh?.Dispose();
        }

        [Fact]
        public void Start_MainFormButtonConnectsAndOpensUploadProtocolWithTheSettingsFolders()
        {
            using (var main = new MainForm())
            {
                main.Show();
                List<Calibration> loaded = null;
                // The timer calls this when MainForm's modal UploadProtocol is open. Closing it
                // lets ShowDialog, and so Click, return.
                _onModalUploadProtocol = form =>
                {
                    loaded = Field<List<Calibration>>(form, "calibrations");
                    Assert.Equal(ProtocolDir, Field<string>(form, "_protocolDir"));
                    form.Close();
                };
                Click(main, "bt_uploadProtocol");
                // InstConfig holds blocks 0, 1 and 3. Block 2 is absent.
                Assert.Equal(new[] { 0, 1, 3 }, loaded.Select(c => c.CalibrationID));
                Assert.Empty(_shown);
                Assert.Equal(ColorTranslator.FromHtml(ConfigurationManager.AppSettings["BRAROVIO_color"]), MainForm.GlobalFormSetting.BRAROVIO_color);
            }
        }

        [Fact]
        public void Load_ReadsTheCalibrationsAndTakesTheCustomColour()
        {
            // These statics are shared by every test, so the flag is set back to false in finally.
            MainForm.GlobalFormSetting.enableCustomSettingsForBRAROVIO = true;
            MainForm.GlobalFormSetting.BRAROVIO_color = Color.DarkRed;
            try
            {
                Open();
                Assert.Equal(Color.DarkRed, _form.BackColor);
                Assert.Equal(Color.DarkRed, Find<TextBox>("textBox1").BackColor);
                Assert.Equal(new[] { 0, 1, 3 }, Field<List<Calibration>>(_form, "calibrations").Select(c => c.CalibrationID));
            }
            finally
            {
                MainForm.GlobalFormSetting.enableCustomSettingsForBRAROVIO = false;
            }
        }

        [Fact]
        public void Refresh_ListsTheInstrumentProtocolsWithTheirCalibrationIds()
        {
            Open();
            Click(_form, "bt_refresh");
            Assert.Equal(new[] { "Survey_A.sts", "Survey_B.sts" }, Find<ListBox>("listBox_protocol").Items.Cast<string>());
            // Each protocol carries the Calibration_ID read from its own file.
            Assert.Equal(new[] { "Survey_A.sts=1", "Survey_B.sts=2" }, Field<List<Protocol>>(_form, "Protocols_list_available").Select(p => p.FileName + "=" + p.CalibrationID));
            Assert.Empty(_shown);
        }

        [Fact]
        public void AddProtocol_PutsThePickedFileInTheListSelectedWithItsCalibrationId()
        {
            Open();
            Add(NewSurvey);
            Assert.Equal("New_Survey.sts", Find<ListBox>("listBox_protocol").SelectedItem);
            Assert.Equal("3", Find<TextBox>("textbox_CalibrationID").Text);
        }

        [Fact]
        public void SelectProtocol_ShowsItsCalibrationValuesOrNAWhenTheInstrumentHasNoBlock()
        {
            Open();
            Click(_form, "bt_refresh");
            Select("Survey_A.sts");
            Assert.Equal(new[] { "1", "0.35e-6", "1.050", "-0.20e-6", "0.970" }, CalibrationFields());
            Assert.Empty(_shown);

            Select("Survey_B.sts");
            // Survey_B names ID 2, which has no block in InstConfig. All four values show N/A and
            // one Error box appears.
            Assert.Equal(new[] { "2", "N/A", "N/A", "N/A", "N/A" }, CalibrationFields());
            Assert.Equal(new[] { "Error" }, _shown);
        }

        [Fact]
        public void SendUpdate_UploadsTheAddedProtocolToTheInstrument()
        {
            Open();
            Click(_form, "bt_refresh");
            Add(NewSurvey);
            Select("New_Survey.sts");
            // One Yes for the confirmation. The success box takes the default OK.
            _answers.Enqueue(DialogResult.Yes);
            Click(_form, "bt_uploadProtocol");
            Assert.Equal(File.ReadAllText(NewSurvey), File.ReadAllText(ProtocolDir + "/New_Survey.sts"));
            Assert.Equal(new[] { "Confirm Protocol Upload", "Upload Success" }, _shown);
            Assert.Contains("New_Survey.sts", Find<ListBox>("listBox_protocol").Items.Cast<string>());
        }

        [Fact]
        public void Remove_DeletesTheSelectedProtocolFromTheInstrument()
        {
            Open();
            Click(_form, "bt_refresh");
            Select("Survey_B.sts");
            _answers.Enqueue(DialogResult.Yes);
            Click(_form, "bt_remove");
            Assert.False(File.Exists(ProtocolDir + "/Survey_B.sts"));
            Assert.True(File.Exists(ProtocolDir + "/Survey_A.sts"));
            Assert.Equal(new[] { "Survey_A.sts" }, Find<ListBox>("listBox_protocol").Items.Cast<string>());
        }

        [Fact]
        public void SetCalibration_WritesHeaderFilledBlocksAndTheNewValuesToInstConfig()
        {
            Open();
            SetCalibrationFields("5", "0.5e-6", "1.1", "-0.3e-6", "0.9");
            Click(_form, "Set_calibration");
            Assert.Equal(new[] { "Success" }, _shown);
            // Shifts are written with two decimals in units of e-6 and factors with three
            // decimals: 0.5e-6 becomes "0.50e-6" and 1.1 becomes "1.100".
            string Block(int id, string lmShift, string lmFactor, string hmShift, string hmFactor) =>
                $"[Calibration_{id}]\nLM_GateTimeShift={lmShift}\nLM_DataFactor={lmFactor}\nHM_GateTimeShift={hmShift}\nHM_DataFactor={hmFactor}\n\n";
            // The header is kept, gaps 2 and 4 get defaults (0 shift, 1 factor), and the new block
            // 5 is appended.
            Assert.Equal("[General]\nFileVersion=1.2\n"
                + Block(0, "0.10e-6", "1.010", "0.05e-6", "0.990")
                + Block(1, "0.35e-6", "1.050", "-0.20e-6", "0.970")
                + Block(2, "0.00e-6", "1.000", "0.00e-6", "1.000")
                + Block(3, "1.10e-6", "0.920", "0.80e-6", "1.130")
                + Block(4, "0.00e-6", "1.000", "0.00e-6", "1.000")
                + Block(5, "0.50e-6", "1.100", "-0.30e-6", "0.900"), File.ReadAllText(InstConfigPath));
        }

        [Fact]
        public void ParseInstConfig_KeepsTheHeaderAndReadsCrlfAndLfAlike()
        {
            Open();
            string lf = File.ReadAllText(InstConfigPath);
            // Both line-ending forms must give the same result. The header comes back with LF
            // only.
            foreach (string content in new[] { lf, lf.Replace("\n", "\r\n") })
            {
                // The second slot receives the out parameter holding the header.
                var args = new object[] { content, null };
                var calibrations = (List<Calibration>)Call("ParseInstConfig", args);
                Assert.Equal("[General]\nFileVersion=1.2\n", args[1]);
                // Values are read as doubles, so "0.10e-6" reads back as 1E-07 in invariant
                // format.
                Assert.Equal(new[] { "0:1E-07,1.01,5E-08,0.99", "1:3.5E-07,1.05,-2E-07,0.97", "3:1.1E-06,0.92,8E-07,1.13" },
                    calibrations.Select(c => FormattableString.Invariant($"{c.CalibrationID}:{c.LM_GateTimeShift},{c.LM_DataFactor},{c.HM_GateTimeShift},{c.HM_DataFactor}")));
            }
        }

        [Fact]
        public void EnsureSequentialCalibrations_FillsGapsWithDefaultsAndKeepsBlocksPastTheRequestedId()
        {
            Open();
            var kept = new Calibration { CalibrationID = 7, LM_GateTimeShift = 1e-6, LM_DataFactor = 1.2 };
            // ID 7 lies past the requested 3. It is kept by reference, and 0 and 2 to 6 are filled
            // with defaults.
            var calibrations = (List<Calibration>)Call("EnsureSequentialCalibrations", new List<Calibration> { kept, new Calibration { CalibrationID = 1 } }, 3);
            Assert.Equal(Enumerable.Range(0, 8), calibrations.Select(c => c.CalibrationID));
            Assert.Same(kept, calibrations[7]);
            Assert.Equal(new[] { 0.0, 1.0, 0.0, 1.0 }, new[] { calibrations[4].LM_GateTimeShift, calibrations[4].LM_DataFactor, calibrations[4].HM_GateTimeShift, calibrations[4].HM_DataFactor });
        }

        [Fact]
        public void GetCalibrationID_ReadsOnlyUnderRxTxSpecsAndStopsAtTheNextSection()
        {
            Open();
            string file = Path.GetTempFileName();
            try
            {
                // A Calibration_ID under [General] is ignored. Only the one under [RxTxSpecs]
                // counts.
                File.WriteAllText(file, "[General]\nCalibration_ID = 9\n[RxTxSpecs]\nCalibration_ID = 4\n");
                Assert.Equal("4", Call("GetCalibrationID", file));
                // The key sits after the next section header, so nothing is found.
                File.WriteAllText(file, "[RxTxSpecs]\nTxCurrent=4\n[Gates]\nCalibration_ID = 4\n");
                Assert.Null(Call("GetCalibrationID", file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SetCalibration_NoToARangeWarningLeavesInstConfigUntouched()
        {
            Open();
            string before = File.ReadAllText(InstConfigPath);
            // A 5e-6 LM shift raises the range warning. No stops before anything is written.
            SetCalibrationFields("1", "5e-6", "1.0", "0.0", "1.0");
            _answers.Enqueue(DialogResult.No);
            Click(_form, "Set_calibration");
            Assert.Equal(new[] { "Warning" }, _shown);
            Assert.Equal(before, File.ReadAllText(InstConfigPath));
        }

        [Fact]
        public void SetCalibration_EmptyOrNonNumericIdOrAValueInInstConfigThatDoesNotParseUploadsNothing()
        {
            Open();
            string before = File.ReadAllText(InstConfigPath);
            // Each id gives one Error box and leaves InstConfig as it was.
            foreach (string id in new[] { "", "N/A" })
            {
                SetCalibrationFields(id, "0.0", "1.0", "0.0", "1.0");
                Click(_form, "Set_calibration");
            }
            Assert.Equal(new[] { "Error", "Error" }, _shown);
            Assert.Equal(before, File.ReadAllText(InstConfigPath));

            // An empty value in block 1, with block 3 after it.
            string malformed = before.Replace("LM_DataFactor=1.050", "LM_DataFactor=");
            File.WriteAllText(InstConfigPath, malformed);
            SetCalibrationFields("5", "0.0", "1.0", "0.0", "1.0");
            Click(_form, "Set_calibration");
            // Even though block 5 is new, a value that fails to parse anywhere aborts the whole
            // write.
            Assert.Equal(new[] { "Error", "Error", "Error" }, _shown);
            Assert.Equal(malformed, File.ReadAllText(InstConfigPath));
        }

        [Fact]
        public void SendUpdate_AbortsWhenASelectedNameIsAlreadyOnTheInstrument()
        {
            Open();
            Click(_form, "bt_refresh");
            string before = File.ReadAllText(ProtocolDir + "/Survey_A.sts");
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                // Same name as a file already on the instrument. The upload stops before any
                // confirmation and leaves the existing file intact.
                File.Copy(NewSurvey, Path.Combine(folder, "Survey_A.sts"));
                Add(Path.Combine(folder, "Survey_A.sts"));
                Click(_form, "bt_uploadProtocol");
            }
            finally
            {
                Directory.Delete(folder, true);
            }
            Assert.Equal(new[] { "Upload Aborted" }, _shown);
            Assert.Equal(before, File.ReadAllText(ProtocolDir + "/Survey_A.sts"));
        }

        [Fact]
        public void Remove_WithNothingSelectedChangesNothingAndAFailedDeleteKeepsWhatIsLeftListed()
        {
            Open();
            Click(_form, "bt_refresh");
            // With nothing selected, Remove shows Error and deletes nothing.
            Find<ListBox>("listBox_protocol").ClearSelected();
            Click(_form, "bt_remove");
            Assert.Equal(new[] { "Error" }, _shown);
            Assert.Equal(2, Directory.GetFiles(ProtocolDir).Length);
            Assert.Equal(2, Find<ListBox>("listBox_protocol").Items.Count);

            // Survey_B.sts goes from the instrument before the program deletes it.
            Select("Survey_A.sts");
            // Adding to SelectedItems gives a two-item selection.
            Find<ListBox>("listBox_protocol").SelectedItems.Add("Survey_B.sts");
            File.Delete(ProtocolDir + "/Survey_B.sts");
            _answers.Enqueue(DialogResult.Yes);
            Click(_form, "bt_remove");
            Assert.Equal(new[] { "Error", "Confirm Protocol Removal", "Error" }, _shown);
            // Survey_A is deleted and dropped from the list. Survey_B's failed delete keeps it
            // listed.
            Assert.Equal(new[] { "Survey_B.sts" }, Find<ListBox>("listBox_protocol").Items.Cast<string>());
        }

        // Connects as MainForm does from the settings, and loads the window.
        private void Open()
        {
            var settings = ConfigurationManager.AppSettings;
            int port = int.Parse(settings["InstrumentPort"]);
            _ssh = new SshClient(settings["InstrumentHost"], port, settings["InstrumentUser"], settings["InstrumentPassword"]);
            _sftp = new SftpClient(settings["InstrumentHost"], port, settings["InstrumentUser"], settings["InstrumentPassword"]);
            _ssh.Connect();
            _sftp.Connect();
            _form = new UploadProtocol(_ssh, _sftp, settings["SapiDir"], ProtocolDir);
            _form.Show();
        }

        /// <summary>
        /// Answers whatever modal form is topmost: the hook for UploadProtocol, a typed path for
        /// the file dialog, and a recorded caption plus answer for anything else.
        /// </summary>
        private void AnswerOpenDialog(object sender, EventArgs e)
        {
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
            if (dialog is UploadProtocol uploadProtocol)
            {
                _onModalUploadProtocol(uploadProtocol);
                return;
            }
            // Nothing to answer, or the dialog is already closing from an earlier tick.
            if (dialog == null || dialog.IsDisposed || !dialog.Visible)
            {
                return;
            }
            // An editable drop-down is taken as the file-name field of the file dialog.
            ComboBox fileName = Descendants(dialog).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
            if (fileName != null)
            {
                fileName.Text = _fileToPick;
                Descendants(dialog).OfType<Button>().First(b => b.Text == "Open").PerformClick();
                return;
            }
            _shown.Add(dialog.Text);
            dialog.DialogResult = _answers.Count > 0 ? _answers.Dequeue() : DialogResult.OK;
        }

        private void Add(string file)
        {
            _fileToPick = file;
            Click(_form, "select_Protocol");
        }

        private void Select(string item)
        {
            var list = Find<ListBox>("listBox_protocol");
            list.ClearSelected();
            // The list can hold several selected items, so clearing first leaves exactly this one
            // selected.
            list.SelectedItem = item;
        }

        private void SetCalibrationFields(params string[] values)
        {
            for (int i = 0; i < CalibrationBoxes.Length; i++)
            {
                Find<TextBox>(CalibrationBoxes[i]).Text = values[i];
            }
        }

        private string[] CalibrationFields() => CalibrationBoxes.Select(n => Find<TextBox>(n).Text).ToArray();

        /// <summary>
        /// Searches nested controls. Single throws if the name is missing or appears twice.
        /// </summary>
        private T Find<T>(string name) where T : Control => (T)_form.Controls.Find(name, true).Single();

        private static void Click(Form form, string button) => ((Button)form.Controls.Find(button, true).Single()).PerformClick();

        /// <summary>
        /// Calls private instance methods. Out parameters come back in the args array.
        /// </summary>
        private object Call(string method, params object[] args) =>
            typeof(UploadProtocol).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, args);

        private static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        private static IEnumerable<Control> Descendants(Control control) =>
            control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

        /// <summary>
        /// The trailing '/' is trimmed so GetDirectoryName returns the parent. If no ancestor has
        /// stubs, Path.Combine gets null at the root and throws.
        /// </summary>
        private static string FindRoot(string folder) =>
            Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
    }
}
