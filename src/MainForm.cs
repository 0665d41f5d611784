/*
 * Drives a finger sensor through three native wrappers. The Isl wrapper lists the connected
 * sensors when the form loads, the Fpe wrapper captures a template during enrollment, and the Idi
 * wrapper matches live captures against templates registered in its context. Enrolled templates
 * are saved as database rows, keyed by an employee ID picked in a dialog, and Load templates
 * registers every returned row into the Idi context again. Match results arrive through callbacks
 * that fill a read-only box, and that box's change handler looks up the employee name. The handles
 * idiContext and fpDevice use 0 for "not open", so handlers open them on demand.
 */
namespace DLLsSampleCSharp
{
    using CSharp;
    using CauHinhSerVer_version2;
    using Itworks.Idworks;
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Data.SqlClient;
    using System.Drawing;
    using System.Windows.Forms;

    public class MainForm : Form
    {
        private Button btnIdentify;
        private Label label1;
        private TextBox txtUserID_Veins;
        private GroupBox groupBox1;
        private GroupBox groupBoxInfo;
        private Label label2;
        private TextBox txtlastname_vein;
        private Button btnLoadTemplates;
        internal TextBox LogTextBox;
        private PictureBox picDisplay;
        private Label label3;
        private Button btnEnroll;
        private ComboBox cmbSensors;
        private IContainer components = null;
        /// <summary>
        /// Connection obtained in Form1_Load from ketNoi; the data adapters in enrollment and
        /// template loading run their commands on it.
        /// </summary>
        private SqlConnection connect;
        private Label label5;
        private TextBox txtIdentificationResult;
        /// <summary>
        /// Employee ID set by GetMaNhanVien while the picker dialog is open. Enrollment then writes
        /// it to the vt_id_sensor column and uses it as the template tag, so an identification
        /// match reports this number.
        /// </summary>
        public int input_id;
        /// <summary>
        /// Idi context handle; 0 means IdiInit has not produced a context yet, and every Idi call
        /// here is guarded or preceded by that check.
        /// </summary>
        private uint idiContext = 0;
        /// <summary>
        /// Fpe device handle; 0 means closed. Enrollment opens it and always resets it to 0 in its
        /// finally block, so each enrollment reopens the device.
        /// </summary>
        private uint fpDevice = 0;
        private clsKetNoi ketNoi = new clsKetNoi();
        public string manhanvien_finger = null;

        public MainForm()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.components != null)
                {
                    this.components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and wires the events. Changing the sensor combo text reloads the
        /// employee fields through DocMa, and the three buttons start identify, enroll and load. A
        /// change in the result box triggers the name lookup, and FormClosed releases the native
        /// resources.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            this.cmbSensors = new ComboBox();
            this.btnEnroll = new Button();
            this.label3 = new Label();
            this.picDisplay = new PictureBox();
            this.LogTextBox = new TextBox();
            this.btnLoadTemplates = new Button();
            this.txtlastname_vein = new TextBox();
            this.label2 = new Label();
            this.groupBoxInfo = new GroupBox();
            this.groupBox1 = new GroupBox();
            this.txtIdentificationResult = new TextBox();
            this.txtUserID_Veins = new TextBox();
            this.label1 = new Label();
            this.btnIdentify = new Button();
            this.label5 = new Label();
            ((ISupportInitialize)(this.picDisplay)).BeginInit();
            this.groupBoxInfo.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // cmbSensors
            // 
            this.cmbSensors.Location = new Point(120, 24);
            this.cmbSensors.Name = "cmbSensors";
            this.cmbSensors.Size = new Size(200, 21);
            this.cmbSensors.TabIndex = 1;
            this.cmbSensors.TextChanged += new EventHandler(this.cmbSensors_TextChanged);
            // 
            // btnEnroll
            // 
            this.btnEnroll.FlatStyle = FlatStyle.System;
            this.btnEnroll.Location = new Point(128, 192);
            this.btnEnroll.Name = "btnEnroll";
            this.btnEnroll.Size = new Size(112, 32);
            this.btnEnroll.TabIndex = 9;
            this.btnEnroll.Text = "Enroll";
            this.btnEnroll.Click += new EventHandler(this.btnEnroll_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.FlatStyle = FlatStyle.System;
            this.label3.Location = new Point(16, 28);
            this.label3.Name = "label3";
            this.label3.Size = new Size(62, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "Sensor ID:";
            // 
            // picDisplay
            // 
            this.picDisplay.BorderStyle = BorderStyle.FixedSingle;
            this.picDisplay.Location = new Point(376, 14);
            this.picDisplay.Name = "picDisplay";
            this.picDisplay.Size = new Size(208, 248);
            this.picDisplay.SizeMode = PictureBoxSizeMode.StretchImage;
            this.picDisplay.TabIndex = 12;
            this.picDisplay.TabStop = false;
            // 
            // LogTextBox
            // 
            this.LogTextBox.Dock = DockStyle.Fill;
            this.LogTextBox.Location = new Point(3, 16);
            this.LogTextBox.Multiline = true;
            this.LogTextBox.Name = "LogTextBox";
            this.LogTextBox.ReadOnly = true;
            this.LogTextBox.RightToLeft = RightToLeft.No;
            this.LogTextBox.ScrollBars = ScrollBars.Vertical;
            this.LogTextBox.Size = new Size(570, 161);
            this.LogTextBox.TabIndex = 0;
            // 
            // btnLoadTemplates
            // 
            this.btnLoadTemplates.Enabled = true;
            this.btnLoadTemplates.FlatStyle = FlatStyle.System;
            this.btnLoadTemplates.Location = new Point(248, 192);
            this.btnLoadTemplates.Name = "btnLoadTemplates";
            this.btnLoadTemplates.Size = new Size(112, 32);
            this.btnLoadTemplates.TabIndex = 10;
            this.btnLoadTemplates.Text = "Load templates";
            this.btnLoadTemplates.Click += new EventHandler(this.btnLoadTemplates_Click);
            // 
            // txtlastname_vein
            // 
            this.txtlastname_vein.Location = new Point(120, 56);
            this.txtlastname_vein.Name = "txtlastname_vein";
            this.txtlastname_vein.Size = new Size(200, 20);
            this.txtlastname_vein.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.FlatStyle = FlatStyle.System;
            this.label2.Location = new Point(16, 60);
            this.label2.Name = "label2";
            this.label2.Size = new Size(38, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Name:";
            // 
            // groupBoxInfo
            // 
            this.groupBoxInfo.Controls.Add(this.LogTextBox);
            this.groupBoxInfo.FlatStyle = FlatStyle.System;
            this.groupBoxInfo.Location = new Point(8, 270);
            this.groupBoxInfo.Name = "groupBoxInfo";
            this.groupBoxInfo.Size = new Size(576, 180);
            this.groupBoxInfo.TabIndex = 13;
            this.groupBoxInfo.TabStop = false;
            this.groupBoxInfo.Text = "Log";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.txtIdentificationResult);
            this.groupBox1.Controls.Add(this.txtUserID_Veins);
            this.groupBox1.Controls.Add(this.txtlastname_vein);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.cmbSensors);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.FlatStyle = FlatStyle.System;
            this.groupBox1.Location = new Point(8, 8);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(360, 176);
            this.groupBox1.TabIndex = 7;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Employee";
            // 
            // txtIdentificationResult
            // 
            this.txtIdentificationResult.Location = new Point(120, 120);
            this.txtIdentificationResult.Name = "txtIdentificationResult";
            this.txtIdentificationResult.Size = new Size(200, 20);
            this.txtIdentificationResult.TabIndex = 6;
            this.txtIdentificationResult.ReadOnly = true;
            this.txtIdentificationResult.TextChanged += new EventHandler(this.txtIdentificationResult_TextChanged);
            // 
            // txtUserID_Veins
            // 
            this.txtUserID_Veins.Location = new Point(120, 88);
            this.txtUserID_Veins.Name = "txtUserID_Veins";
            this.txtUserID_Veins.Size = new Size(200, 20);
            this.txtUserID_Veins.TabIndex = 5;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.FlatStyle = FlatStyle.System;
            this.label1.Location = new Point(16, 92);
            this.label1.Name = "label1";
            this.label1.Size = new Size(46, 13);
            this.label1.TabIndex = 4;
            this.label1.Text = "User ID:";
            // 
            // btnIdentify
            // 
            this.btnIdentify.FlatStyle = FlatStyle.System;
            this.btnIdentify.Location = new Point(8, 192);
            this.btnIdentify.Name = "btnIdentify";
            this.btnIdentify.Size = new Size(112, 32);
            this.btnIdentify.TabIndex = 8;
            this.btnIdentify.Text = "Identify";
            this.btnIdentify.Click += new EventHandler(this.btnIdentify_Click);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label5.ForeColor = Color.Red;
            this.label5.Location = new Point(8, 236);
            this.label5.Name = "label5";
            this.label5.Size = new Size(0, 20);
            this.label5.TabIndex = 11;
            // 
            // MainForm
            // 
            this.AutoScaleBaseSize = new Size(5, 13);
            this.ClientSize = new Size(592, 458);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.picDisplay);
            this.Controls.Add(this.groupBoxInfo);
            this.Controls.Add(this.btnLoadTemplates);
            this.Controls.Add(this.btnEnroll);
            this.Controls.Add(this.btnIdentify);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Connect Finger";
            this.FormClosed += new FormClosedEventHandler(this.MainForm_FormClosed);
            this.Load += new EventHandler(this.Form1_Load);
            ((ISupportInitialize)(this.picDisplay)).EndInit();
            this.groupBoxInfo.ResumeLayout(false);
            this.groupBoxInfo.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs and
        /// COM-based controls.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.Run(new MainForm());
        }

        /// <summary>
        /// Uses the current combo text as the key for the NHANVIEN lookup, with single quotes
        /// doubled before the text is placed in the SQL literal. Column 2 of the first row fills
        /// the name box and column 1 fills the user ID box. With no rows both boxes are cleared,
        /// and any exception is shown in a message box instead of being thrown.
        /// </summary>
        private void DocMa()
        {
            try
            {
                DataTable dataSource = this.ketNoi.ExecuteDataTable("SELECT * FROM NHANVIEN WHERE MANV='" + this.cmbSensors.Text.Trim().Replace("'", "''") + "'");
                if (dataSource.Rows.Count > 0)
                {
                    this.txtlastname_vein.Text = dataSource.Rows[0][2].ToString();
                    this.txtUserID_Veins.Text = dataSource.Rows[0][1].ToString();
                }
                else
                {
                    this.txtlastname_vein.Text = "";
                    this.txtUserID_Veins.Text = "";
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
            }
        }

        /// <summary>
        /// Device enumeration runs inside an Isl library session that is closed in the finally
        /// block, even when enumeration fails. The Idi and Fpe libraries are initialized only after
        /// that, and they stay open until ReleaseDevices.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            IslWrapper.DeviceInfo[] deviceInfo = null;
            this.connect = clsKetNoi.LayConnect(this.ketNoi);
            IslWrapper.InitializeIslLibrary();
            try
            {
                if (IslWrapper.GetIslState() == IslResultTypes.IDWISL_RESULT_OK)
                {
                    int numbers = 0;
                    // The count is only trusted when it is positive; with no sensors the combo
                    // stays empty and the form still finishes loading.
                    IslWrapper.GetNumberOfConnectedDevices(ref numbers);
                    if (numbers > 0)
                    {
                        if (IslWrapper.GetConnectedDeviceInfo(ref deviceInfo, numbers) == IslResultTypes.IDWISL_RESULT_OK)
                        {
                            this.cmbSensors.Items.Clear();
                            for (int i = 0; i < numbers; i++)
                            {
                                this.cmbSensors.Items.Add(deviceInfo[i].SensorID.ToString());
                            }
                            // Setting the index changes the combo text, which raises TextChanged
                            // and runs DocMa; the explicit call below then reads the same row a
                            // second time.
                            this.cmbSensors.SelectedIndex = 0;
                            this.DocMa();
                        }
                    }
                }
            }
            finally
            {
                IslWrapper.DeInitializeIslLibrary();
            }
            IdiWrapper.InitializeIdiLibrary();
            FpeWrapper.FpInitialize();
        }

        /// <summary>
        /// Creates the Idi context on first use. If SetPreviewFinger fails, the error is logged and
        /// nothing is started. On success the data and image callbacks are registered before
        /// StartIdentify, and both Identify and Load templates are disabled for the rest of the
        /// session.
        /// </summary>
        private void btnIdentify_Click(object sender, EventArgs e)
        {
            IdiResultTypes idiResult;
            if (this.idiContext == 0)
            {
                idiResult = IdiWrapper.IdiInit(ref this.idiContext);
                this.Log("IdiInit Result = " + idiResult.ToString());
            }
            if (this.idiContext != 0)
            {
                idiResult = IdiWrapper.SetPreviewFinger(this.idiContext, SensorTypes.IDWORK_IDI_SENSORTYPE_VT, this.cmbSensors.Text, this.txtlastname_vein.Text, this.txtUserID_Veins.Text);
                if (idiResult != IdiResultTypes.IDWIDI_RESULT_OK)
                {
                    this.Log("IdiSetPreviewFinger Result = " + this.strGetIdiResultString(idiResult));
                }
                else
                {
                    this.Log("========================================");
                    IdiWrapper.SetIdiEventHandler(new IdiWrapper.IdentReceiveDataEventHandler(this.optr_IdiReceiveData));
                    this.Log("IdiSetEventHandler Result = " + this.strGetIdiResultString(idiResult));
                    IdiWrapper.SetIdiCaptureEventHandler(new IdiWrapper.ImageCaptureEventHandler(this.optr_IdiReceiveImage));
                    this.Log("IdiSetCaptureEventHandler Result = " + this.strGetIdiResultString(idiResult));
                    idiResult = IdiWrapper.StartIdentify(this.idiContext, this.cmbSensors.Text);
                    this.Log("IdiWrapperX.StartIdentify Result = " + this.strGetIdiResultString(idiResult));
                    this.btnIdentify.Enabled = false;
                    this.btnLoadTemplates.Enabled = false;
                    this.Log("========================================");
                }
            }
        }

        /// <summary>
        /// Passed as the picker dialog's GetData delegate. int.Parse throws on text that is not an
        /// integer, and the exception surfaces from inside ShowDialog, where btnEnroll_Click
        /// catches it.
        /// </summary>
        public void GetMaNhanVien(string maNhanVien)
        {
            this.input_id = int.Parse(maNhanVien);
        }

        /// <summary>
        /// Order matters: identification is stopped and the preview reset first, then the Fpe
        /// device is opened and used, and the finally block always closes it. Identification is
        /// restarted at the end, whether or not enrollment succeeded, as long as a context exists.
        /// </summary>
        private void btnEnroll_Click(object sender, EventArgs e)
        {
            IdiResultTypes idiResult;
            FpeResultTypes fpeResult;
            if (this.idiContext != 0)
            {
                IdiWrapper.StopIdentify(this.idiContext, this.cmbSensors.Text);
                IdiWrapper.ResetPreviewFinger(this.idiContext, SensorTypes.IDWORK_IDI_SENSORTYPE_VT, this.cmbSensors.Text);
            }
            if (this.fpDevice == 0)
            {
                fpeResult = FpeWrapper.FpOpenDevice(ref this.fpDevice);
                this.Log("FpeWrapper.IDWFPOpenDevice Result = " + this.strGetFpeResultString(fpeResult));
            }
            if (this.fpDevice != 0)
            {
                try
                {
                    fpeResult = FpeWrapper.FpBeginEnrollment(this.fpDevice, SensorTypes.IDWORK_IDI_SENSORTYPE_VT, this.cmbSensors.Text, this.txtlastname_vein.Text, this.txtUserID_Veins.Text);
                    if (fpeResult != FpeResultTypes.IDWFPE_RESULT_OK)
                    {
                        this.Log("FpeWrapper.IDWFPBeginEnrollment Result = " + this.strGetFpeResultString(fpeResult));
                    }
                    else
                    {
                        this.Log("WAITING......");
                        // Sized by the library's maximum template size and zeroed. The actual
                        // length comes back in templateSize, and only that many bytes are used
                        // afterwards.
                        byte[] template = new byte[FpeWrapper.FpGetMaxTemplateSize()];
                        for (int i = 0; i < FpeWrapper.FpGetMaxTemplateSize(); i++)
                        {
                            template[i] = 0;
                        }
                        uint templateSize = 0;
                        int qualityScore = 0;
                        // Only finger index 0 is requested, and that same index is saved in the
                        // row and in the registered template.
                        int fingerIndex = 0;
                        fpeResult = FpeWrapper.FpGetEnrolledTemplate(this.fpDevice, fingerIndex, template, FpeWrapper.FpGetMaxTemplateSize(), ref templateSize, ref qualityScore);
                        if (fpeResult != FpeResultTypes.IDWFPE_RESULT_OK)
                        {
                            this.Log("FpeWrapper.IDWFPGetEnrolledTemplate Result = " + this.strGetFpeResultString(fpeResult));
                        }
                        else if (templateSize > 0)
                        {
                            bool chosen = false;
                            try
                            {
                                frmlaydulieunhanvien frmChonNhanVien = new frmlaydulieunhanvien();
                                frmChonNhanVien.GetData = new frmlaydulieunhanvien.GetString(this.GetMaNhanVien);
                                // The save only happens when the dialog returns OK. A cancel, or
                                // an exception from the dialog or from GetMaNhanVien, skips the
                                // save, so input_id keeps its previous value unused.
                                chosen = frmChonNhanVien.ShowDialog() == DialogResult.OK;
                            }
                            catch (Exception exc)
                            {
                                MessageBox.Show(exc.Message, "Lỗi");
                            }
                            if (chosen)
                            {
                                DataSet dataset = new DataSet();
                                SqlDataAdapter da = new SqlDataAdapter();
                                // The command builder generates the INSERT that da.Update runs for
                                // the new row from the schema of the select command. The fill also
                                // loads that table's current rows into memory.
                                SqlCommandBuilder cbd = new SqlCommandBuilder(da);
                                da.SelectCommand = new SqlCommand(".gwfwgo5q092r8K7061!ahabGDrp!;3", this.connect);
                                da.Fill(dataset);
                                DataRow dataRow = dataset.Tables[0].NewRow();
                                string fingerDataHex = "";
                                byte[] fingerData = new byte[templateSize];
                                // Copies the used bytes and builds a log string with two uppercase
                                // hex digits per byte; for example, bytes 0x0A and 0xFF give
                                // "0AFF".
                                for (int i = 0; i < templateSize; i++)
                                {
                                    fingerData[i] = template[i];
                                    fingerDataHex = fingerDataHex + fingerData[i].ToString("X02");
                                }
                                this.FillFingerRow(this.input_id, fingerIndex, qualityScore, fingerData, dataRow);
                                dataset.Tables[0].Rows.Add(dataRow);
                                // Only the added row is written, because the filled rows are
                                // unchanged. The template is registered with the Idi context right
                                // afterwards, so it can be matched without pressing Load
                                // templates.
                                da.Update(dataset);
                                FingerprintInfo info = new FingerprintInfo();
                                info.Tag = this.input_id;
                                info.FingerIndex = fingerIndex;
                                info.IndexingValue = qualityScore;
                                info.FingerData = fingerData;
                                idiResult = IdiWrapper.RegisterTemplate(this.idiContext, info);
                                this.Log("ID = " + info.Tag.ToString());
                                this.Log("QualityScore = " + info.IndexingValue.ToString());
                                this.Log("FingerCount = " + templateSize.ToString());
                                this.Log("Finger Data = " + fingerDataHex);
                            }
                        }
                    }
                }
                finally
                {
                    fpeResult = FpeWrapper.FpCloseDevice(this.fpDevice);
                    this.fpDevice = 0;
                }
            }
            if (this.idiContext != 0)
            {
                idiResult = IdiWrapper.SetPreviewFinger(this.idiContext, SensorTypes.IDWORK_IDI_SENSORTYPE_VT, this.cmbSensors.Text, this.txtlastname_vein.Text, this.txtUserID_Veins.Text);
                idiResult = IdiWrapper.StartIdentify(this.idiContext, this.cmbSensors.Text);
                this.Log("IdiWrapperX.StartIdentify Result = " + this.strGetIdiResultString(idiResult));
            }
        }

        /// <summary>
        /// Clears all templates from the Idi context and then registers one per returned row, so
        /// loading twice does not duplicate entries. The IdiInit result is only logged, and the
        /// calls below go ahead even if the context is still 0.
        /// </summary>
        private void btnLoadTemplates_Click(object sender, EventArgs e)
        {
            if (this.idiContext == 0)
            {
                this.Log("IdiInit Result = " + IdiWrapper.IdiInit(ref this.idiContext).ToString());
            }
            IdiWrapper.DeleteAllTemplates(this.idiContext);
            DataSet dataset = new DataSet();
            SqlDataAdapter da = new SqlDataAdapter();
            SqlCommandBuilder cbd = new SqlCommandBuilder(da);
            da.SelectCommand = new SqlCommand("-844481344755527342506582159243777607409712920555092377350286556640998424106712705900736798005^-38]-49574983026378313341__#(+-&*'(%*%6%'#", this.connect);
            da.Fill(dataset);
            foreach (DataRow row in dataset.Tables[0].Rows)
            {
                FingerprintInfo fingerData = new FingerprintInfo();
                this.GetFingerInfoFromDataRow(row, fingerData);
                IdiWrapper.RegisterTemplate(this.idiContext, fingerData);
            }
            this.Log("LOAD DONE!.");
        }

        /// <summary>
        /// MsgID 0 is a match: the tag goes into the result box, and its TextChanged handler shows
        /// the employee name. MsgID 1 is no match: the box is cleared, which the handler ignores,
        /// and label5 gets the not-found text directly. Any other MsgID is only framed in the log.
        /// </summary>
        private void optr_IdiReceiveData(IdentEventArgs csIdentEventArgs)
        {
            this.Log("***************************");
            this.Log("IDWORK_IDI_SENSORTYPE_ID = " + csIdentEventArgs.IdentMessage.SensorInfo.SensorID);
            switch (csIdentEventArgs.IdentMessage.MsgID)
            {
                case 0:
                    this.Log("Result Idi Identify OK!!! :" + csIdentEventArgs.IdentMessage.Tag + ", QualityScore : " + csIdentEventArgs.IdentMessage.QualityScore.ToString());
                    this.txtIdentificationResult.Text = csIdentEventArgs.IdentMessage.Tag;
                    break;

                case 1:
                    this.Log("Result Idi Identify NG!!!");
                    this.txtIdentificationResult.Text = "";
                    this.label5.Text = "Chưa tìm thấy!";
                    break;
            }
            this.Log("***************************");
        }

        private void optr_IdiReceiveImage(ImageCaptureEventArgs csImageCaptureEventArgs)
        {
            this.picDisplay.Image = csImageCaptureEventArgs.FingerImage;
            this.picDisplay.Refresh();
        }

        /// <summary>
        /// The sensorId parameter receives the employee ID from enrollment and stores it in
        /// vt_id_sensor. GetFingerInfoFromDataRow reads it back as the tag, so the column
        /// round-trips that ID.
        /// </summary>
        private void FillFingerRow(int sensorId, int fingerIndex, int qualityScore, byte[] fingerData, DataRow row)
        {
            row["vt_id_sensor"] = sensorId;
            row["vt_index"] = fingerIndex;
            row["vt_qualityscore"] = qualityScore;
            row["vt_value"] = fingerData;
        }

        /// <summary>
        /// Tag and template bytes are required: a null or non-numeric vt_id_sensor or a null
        /// vt_value throws to the caller. Index and quality fall back to 0 when conversion fails,
        /// for example when the column holds DBNull.
        /// </summary>
        private void GetFingerInfoFromDataRow(DataRow row, FingerprintInfo FingerData)
        {
            FingerData.Tag = Convert.ToInt32(row["vt_id_sensor"]);
            try
            {
                FingerData.FingerIndex = Convert.ToInt32(row["vt_index"]);
            }
            catch
            {
                FingerData.FingerIndex = 0;
            }
            try
            {
                FingerData.IndexingValue = Convert.ToInt32(row["vt_qualityscore"]);
            }
            catch
            {
                FingerData.IndexingValue = 0;
            }
            FingerData.FingerData = (byte[])row["vt_value"];
        }

        /// <summary>
        /// Maps Idi result codes to display text; any code not listed gets the generic
        /// unknown-error text.
        /// </summary>
        private string strGetIdiResultString(IdiResultTypes ResultValue)
        {
            string str = "";
            switch (ResultValue)
            {
                case IdiResultTypes.IDWIDI_RESULT_OK:
                    str = "OK";
                    break;

                case IdiResultTypes.IDWIDI_RESULT_INVALID_PARAM_VALUES:
                    str = "Sai thông số";
                    break;

                case IdiResultTypes.IDWIDI_RESULT_INVALID_PARAM_SIZE:
                    str = "Kích thước thông số sai";
                    break;

                case IdiResultTypes.IDWIDI_RESULT_VALUE_OUT_OF_RANGE:
                    str = "Giá trị vượt quá phạm vi";
                    break;

                case IdiResultTypes.IDWIDI_RESULT_NOT_ENOUGH_MEMORY:
                    str = "Không đủ bộ nhớ";
                    break;

                case IdiResultTypes.IDWIDI_RESULT_NONE_OPENED:
                    str = "IdiInit đã không được gọi ";
                    break;

                case IdiResultTypes.IDWIDI_RESULT_CONDITION_MISS_MATCH:
                    str = "Điều kiện không phù hợp";
                    break;

                case IdiResultTypes.IDWIDI_RESULT_CALLING_SEQUENCE_ERROR:
                    str = "Chức năng được gọi không đúng thứ tự";
                    break;

                case IdiResultTypes.IDWIDI_RESULT_INVALID_HANDLE_VALUE:
                    str = "Xử lý không hợp lệ";
                    break;

                default:
                    str = "Lỗi không rõ";
                    break;
            }
            return str;
        }

        /// <summary>
        /// Same mapping for Fpe result codes; the fail code is shown by its own name rather than by
        /// a translated text.
        /// </summary>
        private string strGetFpeResultString(FpeResultTypes ResultValue)
        {
            string str = "";
            switch (ResultValue)
            {
                case FpeResultTypes.IDWFPE_RESULT_FAIL:
                    str = "IDWORK_FP_RESULT_FAIL";
                    break;

                case FpeResultTypes.IDWFPE_RESULT_INVALID_PARAM_VALUES:
                    str = "Sai thông số";
                    break;

                case FpeResultTypes.IDWFPE_RESULT_OK:
                    str = "OK";
                    break;

                case FpeResultTypes.IDWFPE_RESULT_INVALID_PARAM_SIZE:
                    str = "Kích thước thông số sai";
                    break;

                case FpeResultTypes.IDWFPE_RESULT_VALUE_OUT_OF_RANGE:
                    str = "Giá trị vượt quá phạm vi";
                    break;

                case FpeResultTypes.IDWFPE_RESULT_NONE_OPENED:
                    str = "IdiInit đã không được gọi ";
                    break;

                default:
                    str = "Lỗi không rõ";
                    break;
            }
            return str;
        }

        /// <summary>
        /// Returns specific text for two error codes, the generic text for any other non-OK code,
        /// and "OK" only for the OK code.
        /// </summary>
        private string strGetIslResultString(IslResultTypes ResultValue)
        {
            switch (ResultValue)
            {
                case IslResultTypes.IDWISL_RESULT_INVALID_PARAM_VALUES:
                    return "Sai thông số";

                case IslResultTypes.IDWISL_RESULT_VALUE_OUT_OF_RANGE:
                    return "Giá trị vượt quá phạm vi";
            }
            if (ResultValue != IslResultTypes.IDWISL_RESULT_OK)
            {
                return "Lỗi không rõ";
            }
            return "OK";
        }

        /// <summary>
        /// Appends a line with CRLF, then moves the caret to the end and scrolls to it, so the
        /// newest entry stays visible. Focus must be on the box for the caret move to scroll it.
        /// </summary>
        private void Log(string a_strLog)
        {
            this.LogTextBox.Text += a_strLog + "\r\n";
            this.LogTextBox.Focus();
            this.LogTextBox.SelectionStart = this.LogTextBox.Text.Length;
            this.LogTextBox.SelectionLength = 0;
            this.LogTextBox.ScrollToCaret();
        }

        private void txtIdentificationResult_TextChanged(object sender, EventArgs e)
        {
            // An empty result is skipped, so clearing the box after a failed match leaves the
            // not-found text already set in label5.
            if (this.txtIdentificationResult.Text != "")
            {
                // Looks up the name in a different database and table than DocMa, keyed by the
                // matched tag, with single quotes doubled.
                string sql = "SELECT HO_TEN from euro_PELVETRO.dbo.BAOCHAY WHERE MA_NV ='" + this.txtIdentificationResult.Text.Replace("'", "''") + "'";
                DataTable data = this.ketNoi.ExecuteDataTable(sql);
                if (data.Rows.Count > 0)
                {
                    this.label5.Text = "Nhân viên: " + data.Rows[0][0].ToString();
                }
                else
                {
                    this.label5.Text = "Chưa tìm thấy!";
                }
            }
        }

        /// <summary>
        /// Closes the Fpe device handle (usually already 0 after enrollment) and terminates the Fpe
        /// library, then ends the Idi context before unloading the Idi library, and finally exits
        /// the application.
        /// </summary>
        private void ReleaseDevices(object sender, EventArgs e)
        {
            FpeWrapper.FpCloseDevice(this.fpDevice);
            FpeWrapper.FpTerminate();
            IdiWrapper.IdiTerminate(this.idiContext);
            IdiWrapper.DeInitializeIdiLibrary();
            Application.Exit();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            this.ReleaseDevices(sender, e);
        }

        private void cmbSensors_TextChanged(object sender, EventArgs e)
        {
            this.DocMa();
        }
    }
}
