namespace multiple_downloard
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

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
            this.firmware_title_label = new System.Windows.Forms.Label();
            this.firmware_textbox = new System.Windows.Forms.TextBox();
            this.firmware_button = new System.Windows.Forms.Button();
            this.firmware_size_label = new System.Windows.Forms.Label();
            this.key_title_label = new System.Windows.Forms.Label();
            this.key_textbox = new System.Windows.Forms.TextBox();
            this.key_button = new System.Windows.Forms.Button();
            this.ble_addr_checkbox = new System.Windows.Forms.CheckBox();
            this.bandrate_title_label = new System.Windows.Forms.Label();
            this.bandrate_combox = new System.Windows.Forms.ComboBox();
            this.pass_title_label = new System.Windows.Forms.Label();
            this.pass_count_label = new System.Windows.Forms.Label();
            this.fail_title_label = new System.Windows.Forms.Label();
            this.fail_count_label = new System.Windows.Forms.Label();
            this.key_use_title_label = new System.Windows.Forms.Label();
            this.key_use_count_label = new System.Windows.Forms.Label();
            this.key_unuse_title_label = new System.Windows.Forms.Label();
            this.key_unuse_count_label = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // firmware_title_label
            // 
            this.firmware_title_label.Location = new System.Drawing.Point(10, 15);
            this.firmware_title_label.Size = new System.Drawing.Size(80, 20);
            this.firmware_title_label.Text = "固件文件";
            // 
            // firmware_textbox
            // 
            this.firmware_textbox.Location = new System.Drawing.Point(95, 12);
            this.firmware_textbox.ReadOnly = true;
            this.firmware_textbox.Size = new System.Drawing.Size(430, 23);
            // 
            // firmware_button
            // 
            this.firmware_button.Location = new System.Drawing.Point(535, 10);
            this.firmware_button.Size = new System.Drawing.Size(100, 27);
            this.firmware_button.Text = "选择固件";
            this.firmware_button.Click += new System.EventHandler(this.firmware_button_Click);
            // 
            // firmware_size_label
            // 
            this.firmware_size_label.Location = new System.Drawing.Point(645, 15);
            this.firmware_size_label.Size = new System.Drawing.Size(120, 20);
            this.firmware_size_label.Text = "0 字节";
            // 
            // key_title_label
            // 
            this.key_title_label.Location = new System.Drawing.Point(10, 50);
            this.key_title_label.Size = new System.Drawing.Size(80, 20);
            this.key_title_label.Text = "三元组文件";
            // 
            // key_textbox
            // 
            this.key_textbox.Location = new System.Drawing.Point(95, 47);
            this.key_textbox.ReadOnly = true;
            this.key_textbox.Size = new System.Drawing.Size(430, 23);
            // 
            // key_button
            // 
            this.key_button.Location = new System.Drawing.Point(535, 45);
            this.key_button.Size = new System.Drawing.Size(100, 27);
            this.key_button.Text = "选择三元组";
            this.key_button.Click += new System.EventHandler(this.key_button_Click);
            // 
            // ble_addr_checkbox
            // 
            this.ble_addr_checkbox.Location = new System.Drawing.Point(10, 82);
            this.ble_addr_checkbox.Size = new System.Drawing.Size(110, 24);
            this.ble_addr_checkbox.Text = "写BLE地址";
            this.ble_addr_checkbox.CheckedChanged += new System.EventHandler(this.ble_addr_checkbox_CheckedChanged);
            // 
            // bandrate_title_label
            // 
            this.bandrate_title_label.Location = new System.Drawing.Point(130, 86);
            this.bandrate_title_label.Size = new System.Drawing.Size(50, 20);
            this.bandrate_title_label.Text = "波特率";
            // 
            // bandrate_combox
            // 
            this.bandrate_combox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.bandrate_combox.Items.AddRange(new object[] { "115200", "9600", "19200", "38400", "57600", "230400", "460800", "921600" });
            this.bandrate_combox.Location = new System.Drawing.Point(185, 82);
            this.bandrate_combox.Size = new System.Drawing.Size(100, 23);
            // 
            // pass_title_label
            // 
            this.pass_title_label.Location = new System.Drawing.Point(300, 86);
            this.pass_title_label.Size = new System.Drawing.Size(40, 20);
            this.pass_title_label.Text = "成功";
            // 
            // pass_count_label
            // 
            this.pass_count_label.ForeColor = System.Drawing.Color.Green;
            this.pass_count_label.Location = new System.Drawing.Point(340, 86);
            this.pass_count_label.Size = new System.Drawing.Size(50, 20);
            this.pass_count_label.Text = "0";
            // 
            // fail_title_label
            // 
            this.fail_title_label.Location = new System.Drawing.Point(395, 86);
            this.fail_title_label.Size = new System.Drawing.Size(40, 20);
            this.fail_title_label.Text = "失败";
            // 
            // fail_count_label
            // 
            this.fail_count_label.ForeColor = System.Drawing.Color.Red;
            this.fail_count_label.Location = new System.Drawing.Point(435, 86);
            this.fail_count_label.Size = new System.Drawing.Size(50, 20);
            this.fail_count_label.Text = "0";
            // 
            // key_use_title_label
            // 
            this.key_use_title_label.Location = new System.Drawing.Point(490, 86);
            this.key_use_title_label.Size = new System.Drawing.Size(80, 20);
            this.key_use_title_label.Text = "三元组已用";
            // 
            // key_use_count_label
            // 
            this.key_use_count_label.Location = new System.Drawing.Point(570, 86);
            this.key_use_count_label.Size = new System.Drawing.Size(50, 20);
            this.key_use_count_label.Text = "0";
            // 
            // key_unuse_title_label
            // 
            this.key_unuse_title_label.Location = new System.Drawing.Point(625, 86);
            this.key_unuse_title_label.Size = new System.Drawing.Size(40, 20);
            this.key_unuse_title_label.Text = "剩余";
            // 
            // key_unuse_count_label
            // 
            this.key_unuse_count_label.Location = new System.Drawing.Point(665, 86);
            this.key_unuse_count_label.Size = new System.Drawing.Size(50, 20);
            this.key_unuse_count_label.Text = "0";
            // 
            // Form1
            // 
            this.ClientSize = new System.Drawing.Size(780, 130 + 36 * PortNum);
            this.Controls.Add(this.firmware_title_label);
            this.Controls.Add(this.firmware_textbox);
            this.Controls.Add(this.firmware_button);
            this.Controls.Add(this.firmware_size_label);
            this.Controls.Add(this.key_title_label);
            this.Controls.Add(this.key_textbox);
            this.Controls.Add(this.key_button);
            this.Controls.Add(this.ble_addr_checkbox);
            this.Controls.Add(this.bandrate_title_label);
            this.Controls.Add(this.bandrate_combox);
            this.Controls.Add(this.pass_title_label);
            this.Controls.Add(this.pass_count_label);
            this.Controls.Add(this.fail_title_label);
            this.Controls.Add(this.fail_count_label);
            this.Controls.Add(this.key_use_title_label);
            this.Controls.Add(this.key_use_count_label);
            this.Controls.Add(this.key_unuse_title_label);
            this.Controls.Add(this.key_unuse_count_label);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Text = "多路固件下载";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label firmware_title_label;
        private System.Windows.Forms.TextBox firmware_textbox;
        private System.Windows.Forms.Button firmware_button;
        internal System.Windows.Forms.Label firmware_size_label;
        private System.Windows.Forms.Label key_title_label;
        private System.Windows.Forms.TextBox key_textbox;
        private System.Windows.Forms.Button key_button;
        internal System.Windows.Forms.CheckBox ble_addr_checkbox;
        private System.Windows.Forms.Label bandrate_title_label;
        private System.Windows.Forms.ComboBox bandrate_combox;
        private System.Windows.Forms.Label pass_title_label;
        private System.Windows.Forms.Label pass_count_label;
        private System.Windows.Forms.Label fail_title_label;
        private System.Windows.Forms.Label fail_count_label;
        private System.Windows.Forms.Label key_use_title_label;
        internal System.Windows.Forms.Label key_use_count_label;
        private System.Windows.Forms.Label key_unuse_title_label;
        internal System.Windows.Forms.Label key_unuse_count_label;
    }
}
