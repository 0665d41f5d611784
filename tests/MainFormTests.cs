namespace DLLsSampleCSharp.Tests
{
    using CSharp;
    using Itworks.Idworks;
    using NUnit.Framework;
    using System;
    using System.Configuration;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Windows.Forms;

    // Each job through MainForm as Main joins it, on the sensor SDK and SQL Server stand-ins.
    [TestFixture]
    public class MainFormTests
    {
        private Process server;
        private string finger;
        private MainForm form;

        [TestFixtureSetUp]
        public void StartServer()
        {
            string dir = Path.GetDirectoryName(typeof(MainFormTests).Assembly.Location);
            string root = Path.GetFullPath(Path.Combine(dir, "../../.."));
            string port = ConfigurationManager.ConnectionStrings["KetNoi"].ConnectionString.Split(',', ';')[1];
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}/stubs/SqlServer/bin/Debug/SqlServer.exe\" --port {1} \"{0}/db/schema.sql\" \"{0}/tests/data.sql\"", root, port));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            this.server = Process.Start(start);
            StringAssert.StartsWith("Listening", this.server.StandardOutput.ReadLine());
        }

        [TestFixtureTearDown]
        public void StopServer()
        {
            this.server.Kill();
        }

        [SetUp]
        public void OpenForm()
        {
            // A new name each test means no file exists yet, so there is no finger until a test
            // writes one.
            this.finger = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            Environment.SetEnvironmentVariable("IDWORKS_SENSORS", "S1,S2");
            Environment.SetEnvironmentVariable("IDWORKS_FINGER", this.finger);
            this.form = new MainForm();
            this.form.Show();
        }

        [TearDown]
        public void CloseForm()
        {
            IdiWrapper.StopIdentify(0, null);
            this.form.Dispose();
            File.Delete(this.finger);
        }

        private static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        private string Text(string name)
        {
            return Find<Control>(this.form, name).Text;
        }

        private void Click(string name)
        {
            Find<Button>(this.form, name).PerformClick();
        }

        private static void PumpUntil(Func<bool> done)
        {
            // Lets posted callbacks run on this thread; after ten seconds it just returns and the
            // next assertion reports the failure.
            for (DateTime end = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < end; Thread.Sleep(20))
            {
                Application.DoEvents();
            }
        }

        // A finger: a small random image, as the bytes of its file.
        private static byte[] FingerImage(int seed)
        {
            // Different seeds give different pixels, so seed 1 cannot hash to the template
            // registered for seed 2.
            Random random = new Random(seed);
            Bitmap image = new Bitmap(32, 32);
            for (int i = 0; i < 32 * 32; i++)
            {
                int grey = random.Next(256);
                image.SetPixel(i % 32, i / 32, Color.FromArgb(grey, grey, grey));
            }
            MemoryStream png = new MemoryStream();
            image.Save(png, ImageFormat.Png);
            return png.ToArray();
        }

        private static void Choose(frmlaydulieunhanvien picker, string code)
        {
            DataGridView grid = Find<DataGridView>(picker, "dgvNhanVien");
            // The picker's button reads the current row; First throws if no row has that code.
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => r.Cells["MA_NV"].Value.ToString() == code).Cells[0];
            Find<Button>(picker, "btnChon").PerformClick();
        }

        [Test]
        public void StartListsSensorsAndFillsTheFirstOnesEmployee()
        {
            ComboBox sensors = Find<ComboBox>(this.form, "cmbSensors");
            CollectionAssert.AreEqual(new[] { "S1", "S2" }, sensors.Items);
            Assert.AreEqual(0, sensors.SelectedIndex);
            Assert.AreEqual("Nguyễn Văn An", Text("txtlastname_vein"));
            Assert.AreEqual("1001", Text("txtUserID_Veins"));
        }

        [Test]
        public void LookUpFillsAKnownCodeAndEmptiesAnUnknownOne()
        {
            Find<ComboBox>(this.form, "cmbSensors").Text = "NV02";
            Assert.AreEqual("Trần Thị Bình", Text("txtlastname_vein"));
            Assert.AreEqual("1002", Text("txtUserID_Veins"));
            Find<ComboBox>(this.form, "cmbSensors").Text = "NV99";
            Assert.AreEqual("", Text("txtlastname_vein"));
            Assert.AreEqual("", Text("txtUserID_Veins"));
        }

        [Test]
        public void IdentifyShowsTheImageAndNoMatchThenTheMatchedEmployee()
        {
            Click("btnIdentify");
            File.WriteAllBytes(this.finger, FingerImage(1));
            PumpUntil(() => Text("label5") != "");
            Assert.AreEqual("Chưa tìm thấy!", Text("label5"));
            Assert.IsNotNull(Find<PictureBox>(this.form, "picDisplay").Image);
            uint context = (uint)typeof(MainForm).GetField("idiContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.form);
            byte[] known = FingerImage(2);
            IdiWrapper.RegisterTemplate(context, new FingerprintInfo { Tag = 1002, FingerData = SHA256.Create().ComputeHash(known) });
            // New bytes whose hash was just registered make the next poll a match tagged 1002.
            File.WriteAllBytes(this.finger, known);
            PumpUntil(() => Text("label5") != "Chưa tìm thấy!");
            Assert.AreEqual("1002", Text("txtIdentificationResult"));
            Assert.AreEqual("Nhân viên: Trần Thị Bình", Text("label5"));
        }

        [Test]
        public void IdentifyOnASensorNotConnectedLogsTheError()
        {
            Find<ComboBox>(this.form, "cmbSensors").Text = "S9";
            Click("btnIdentify");
            StringAssert.Contains("IdiSetPreviewFinger Result = Sai thông số", Text("LogTextBox"));
        }

        [Test]
        public void EnrollWithoutAFingerLogsTheFailure()
        {
            Click("btnEnroll");
            StringAssert.Contains("FpeWrapper.IDWFPBeginEnrollment Result = IDWORK_FP_RESULT_FAIL", Text("LogTextBox"));
        }

        // Once Enroll's picker is open, does this to it.
        private static void OnPicker(Action<frmlaydulieunhanvien> action)
        {
            // Click does not return while the picker is open, but a Windows Forms timer ticks on
            // the UI thread inside the picker's message loop and can act on it.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                frmlaydulieunhanvien picker = Application.OpenForms.OfType<frmlaydulieunhanvien>().FirstOrDefault();
                if (picker != null && picker.Visible)
                {
                    timer.Stop();
                    action(picker);
                }
            };
            timer.Start();
        }

        [Test]
        public void EnrollPicksTheEmployeeThenTheHiddenSaveFails()
        {
            File.WriteAllBytes(this.finger, FingerImage(3));
            OnPicker(picker => Choose(picker, "1002"));
            // The save's SQL error surfaces from PerformClick as a SqlException; the checks after
            // it show the chosen code was kept and the device handle reset to 0.
            Assert.Throws<SqlException>(() => Click("btnEnroll"));
            Assert.AreEqual(1002, this.form.input_id);
            Assert.AreEqual(0u, typeof(MainForm).GetField("fpDevice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.form));
        }

        [Test]
        public void EnrollCancelledInThePickerSavesNothingAndIdentifiesAgain()
        {
            Click("btnIdentify");
            File.WriteAllBytes(this.finger, FingerImage(3));
            // Closing without choosing never calls GetData, so no ID is logged.
            OnPicker(picker => picker.Close());
            Click("btnEnroll");
            StringAssert.DoesNotContain("ID = ", Text("LogTextBox"));
            StringAssert.EndsWith("IdiWrapperX.StartIdentify Result = OK\r\n", Text("LogTextBox"));
        }

        [Test]
        public void LoadTemplatesBeforeIdentifyingOpensAContextThenEndsInTheServersError()
        {
            // Apart from dropped dbo qualifiers the query reaches SQLite unchanged, and SQLite's
            // syntax error comes back as a SqlException.
            SqlException error = Assert.Throws<SqlException>(() => Click("btnLoadTemplates"));
            StringAssert.Contains("syntax error", error.Message);
            StringAssert.Contains("IdiInit Result = IDWIDI_RESULT_OK", Text("LogTextBox"));
        }

        [Test]
        public void PickerListsTheEmployeesAndHandsBackTheChosenCode()
        {
            string chosen = null;
            frmlaydulieunhanvien picker = new frmlaydulieunhanvien();
            picker.GetData = code => chosen = code;
            picker.Show();
            DataGridView grid = Find<DataGridView>(picker, "dgvNhanVien");
            CollectionAssert.AreEqual(new[] { "1001|Nguyễn Văn An", "1002|Trần Thị Bình" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + "|" + r.Cells[1].Value));
            Choose(picker, "1002");
            Assert.AreEqual("1002", chosen);
            // A modeless form is disposed when closed, so this proves the button closed it.
            Assert.IsTrue(picker.IsDisposed);
        }

        [Test]
        public void ClosingTheWindowReleasesTheDevices()
        {
            this.form.Close();
            uint handle = 0;
            // NONE_OPENED from both shows that closing the form ended the two libraries.
            Assert.AreEqual(FpeResultTypes.IDWFPE_RESULT_NONE_OPENED, FpeWrapper.FpOpenDevice(ref handle));
            Assert.AreEqual(IdiResultTypes.IDWIDI_RESULT_NONE_OPENED, IdiWrapper.IdiInit(ref handle));
            Application.DoEvents(); // takes the quit that Application.Exit posts, which would end the next test's dialog
        }
    }
}
