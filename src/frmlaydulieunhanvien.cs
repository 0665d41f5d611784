/*
 * Shows a picker that loads employee codes and names into a read-only, single-selection, full-row
 * grid when it loads. The Chọn button hands the current row's MA_NV to the GetData callback, then
 * closes the picker with an OK result.
 */
namespace CSharp
{
    using CauHinhSerVer_version2;
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public class frmlaydulieunhanvien : Form
    {
        public delegate void GetString(string ma);

        public GetString GetData;
        private DataGridView dgvNhanVien;
        private Button btnChon;
        private clsKetNoi ketNoi = new clsKetNoi();

        public frmlaydulieunhanvien()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.dgvNhanVien = new DataGridView();
            this.btnChon = new Button();
            this.SuspendLayout();
            // 
            // dgvNhanVien
            // 
            this.dgvNhanVien.AllowUserToAddRows = false;
            this.dgvNhanVien.Location = new Point(8, 8);
            this.dgvNhanVien.MultiSelect = false;
            this.dgvNhanVien.Name = "dgvNhanVien";
            this.dgvNhanVien.ReadOnly = true;
            this.dgvNhanVien.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dgvNhanVien.Size = new Size(376, 240);
            this.dgvNhanVien.TabIndex = 0;
            // 
            // btnChon
            // 
            this.btnChon.Location = new Point(272, 256);
            this.btnChon.Name = "btnChon";
            this.btnChon.Size = new Size(112, 32);
            this.btnChon.TabIndex = 1;
            this.btnChon.Text = "Chọn";
            this.btnChon.Click += new EventHandler(this.btnChon_Click);
            // 
            // frmlaydulieunhanvien
            // 
            this.ClientSize = new Size(392, 296);
            this.Controls.Add(this.dgvNhanVien);
            this.Controls.Add(this.btnChon);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "frmlaydulieunhanvien";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Chọn nhân viên";
            this.Load += new EventHandler(this.frmlaydulieunhanvien_Load);
            this.ResumeLayout(false);
        }

        private void frmlaydulieunhanvien_Load(object sender, EventArgs e)
        {
            this.dgvNhanVien.DataSource = this.ketNoi.ExecuteDataTable("SELECT MA_NV, HO_TEN FROM euro_PELVETRO.dbo.BAOCHAY");
        }

        private void btnChon_Click(object sender, EventArgs e)
        {
            if (this.dgvNhanVien.CurrentRow != null)
            {
                // The caller must assign GetData before a row is chosen, since invoking a null
                // delegate throws; with no current row the click does nothing.
                this.GetData(this.dgvNhanVien.CurrentRow.Cells["MA_NV"].Value.ToString());
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }
    }
}
