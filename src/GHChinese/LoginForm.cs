/*
 * Shows a borderless, always-on-top login dialog, checks the entered credentials through
 * UserAuthService, and can remember them. Saved credentials live in two stores: application
 * Settings, and a JSON file in the user's roaming data folder. The Load handler reads the file
 * last, so the file wins whenever it can be read. Passwords in both stores are protected with
 * Windows data protection for the current user and kept as Base64 text. Static members let startup
 * code test for, and run, an automatic login without showing the form, or delete the saved file.
 * On success the form sets IsLoginSuccessful, Username and DialogResult.OK before closing, so a
 * caller shows it modally and reads those values afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;
using GHChinese.Properties;
using System.IO;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Management;

namespace GHChinese
{
    public class LoginForm : Form
    {
        private TextBox txtUsername;
        private TextBox txtPassword;
        private Button btnLogin;
        private CheckBox chkRememberMe;
        private CheckBox chkAutoLogin;
        private CheckBox chkAgreement;
        private LinkLabel linkAgreement;
        private Label lblStatus;
        private PictureBox pbLogo;
        /// <summary>
        /// When true, a saved AutoLogin flag still ticks the checkbox in the Load handler, but the
        /// timed login is never started.
        /// </summary>
        private bool _disableAutoLogin = false;

        /// <summary>
        /// Set to true only in BtnLogin_Click, on a successful response or on the settings-save
        /// exception path. It stays false if the window is closed any other way.
        /// </summary>
        public bool IsLoginSuccessful { get; private set; }
        public string Username { get; private set; } = "";

        // 获取输入的密码（供登录后再次调用核心登录）
        public string GetPassword() => txtPassword.Text;

        // 检查是否有自动登录设置（静态方法，用于启动时检查）
        public static bool HasAutoLoginSettings()
        {
            // Reads the raw file without decrypting. Any non-empty stored password counts here,
            // whether or not it can later be unprotected. Any read or parse error yields false.
            try
            {
                // Resolving the path has side effects: it creates the data folder and may copy an
                // older credentials file into it.
                string backupConfigPath = GetStaticBackupConfigPath();
                if (!File.Exists(backupConfigPath))
                    return false;

                string json = File.ReadAllText(backupConfigPath);
                var credentials = JsonConvert.DeserializeObject<UserCredentials>(json);

                return credentials != null &&
                       credentials.AutoLogin &&
                       !string.IsNullOrEmpty(credentials.Username) &&
                       !string.IsNullOrEmpty(credentials.Password);
            }
            catch (System.Exception ex)
            {
                return false;
            }
        }

        // 静态方法：获取备份配置文件路径
        private static string GetStaticBackupConfigPath()
        {
            try
            {
                // 使用统一的数据目录（与其他类保持一致）
                string backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GHChinese");
                if (!Directory.Exists(backupDir))
                {
                    Directory.CreateDirectory(backupDir);
                }
                string backupConfigPath = Path.Combine(backupDir, "user_credentials.json");

                // 兼容旧版：如果新位置不存在，尝试从旧位置迁移（程序目录）
                TryMigrateCredentialsFromOldLocation(backupConfigPath);

                return backupConfigPath;
            }
            catch
            {
                // 如果无法访问用户目录，回退到原始方式
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GHChinese_user_credentials.json");
            }
        }

        /// <summary>
        /// Copies, never moves, a credentials file from the assembly's folder into the new
        /// location, and only when the new file is missing. Overwrite is false and the existence
        /// check comes first, so an existing file is never replaced. Any failure is ignored, so the
        /// caller still gets the new path.
        /// </summary>
        private static void TryMigrateCredentialsFromOldLocation(string newPath)
        {
            try
            {
                if (File.Exists(newPath))
                    return;

                string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // If no folder can be derived from the assembly location, there is nothing to
                // migrate.
                if (string.IsNullOrEmpty(assemblyFolder))
                    return;

                string oldPath = Path.Combine(assemblyFolder, "user_credentials.json");
                if (File.Exists(oldPath))
                {
                    File.Copy(oldPath, newPath, false);
                }
            }
            catch (System.Exception ex)
            {
                // 迁移失败不影响正常流程
            }
        }

        // 静态方法：尝试自动登录（不显示窗体）
        public static async Task<bool> TrySilentAutoLogin()
        {
            // Returns true only when the file has AutoLogin set, a username and a password, and
            // the server reports success. It sets no form state and shows nothing, so the caller
            // gets only the boolean. Exceptions, including network failures, become false.
            try
            {
                if (!HasAutoLoginSettings())
                    return false;

                // The file is read twice: HasAutoLoginSettings checks the raw contents, and this
                // call decrypts the password for sending.
                UserCredentials credentials = LoadStaticUserCredentials();
                if (credentials == null || !credentials.AutoLogin)
                    return false;

                // 尝试登录
                var response = await UserAuthService.Instance.LoginAsync(credentials.Username, credentials.Password);

                // Only the success flag decides the result here.
                if (response.success)
                {
                    var data = response.data;
                    bool deviceConflict = data.device_conflict;

                    return true;
                }

                return false;
            }
            catch (System.Exception ex)
            {
                return false;
            }
        }

        // 静态方法：加载用户凭据
        private static UserCredentials LoadStaticUserCredentials()
        {
            try
            {
                string backupConfigPath = GetStaticBackupConfigPath();
                if (!File.Exists(backupConfigPath))
                    return null;

                string json = File.ReadAllText(backupConfigPath);
                var credentials = JsonConvert.DeserializeObject<UserCredentials>(json);
                if (credentials == null)
                    return null;

                // 尝试解码密码
                try
                {
                    // UnprotectPassword throws only when the stored text is null or not valid
                    // Base64. The deserialized object is then returned unchanged, so its Password
                    // is whatever text the file held.
                    string decodedPassword = UnprotectPassword(credentials.Password);
                    return new UserCredentials
                    {
                        Username = credentials.Username,
                        Password = decodedPassword,
                        AutoLogin = credentials.AutoLogin
                    };
                }
                catch
                {
                    // 如果解码失败，可能是旧格式（直接存储的密码）
                    return credentials;
                }
            }
            catch (System.Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the whole UI at once; saved credentials are applied later, in the Load handler.
        /// </summary>
        public LoginForm(bool disableAutoLogin = false)
        {
            _disableAutoLogin = disableAutoLogin;
            InitializeModernUI();
        }
        
        /// <summary>
        /// Builds every control in code. The fixed Locations given here are overwritten by
        /// AdjustLayout, which runs once at the end and again on each resize of the content panel,
        /// so vertical positions must be changed there.
        /// </summary>
        private void InitializeModernUI()
        {
            // 基本窗体设置
            this.Text = "登录 - GHChinese"; // 设置窗口标题（用于任务管理器显示）
            Size = new Size(380, 550);
            StartPosition = FormStartPosition.CenterScreen;
            // With no system border, the form supplies its own title bar, close button, drag
            // handling and rounded corners (LoginForm_Paint).
            FormBorderStyle = FormBorderStyle.None;
            this.BackColor = Color.FromArgb(30, 30, 30);
            // Kept on top here and again in the Load handler, which also uses the Win32 topmost
            // call.
            TopMost = true;
            this.Paint += LoginForm_Paint;

            // 标题栏
            var titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 35,
                BackColor = Color.FromArgb(45, 45, 45)
            };
            
            // The caption is painted rather than placed in a Label, so mouse-downs on it reach the
            // title bar's drag handler.
            titleBar.Paint += (s, e) => {
                using (SolidBrush brush = new SolidBrush(Color.White))
                using (Font font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold))
                {
                    e.Graphics.DrawString($"GHChinese For Rhino7/8/9 登录", font, brush, 15, 8);
                }
            };

            // 添加关闭按钮
            var btnClose = new Button
            {
                Size = new Size(35, 35),
                Location = new Point(this.Width - 35, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(45, 45, 45),
                ForeColor = Color.White,
                Text = "×",
                Font = new Font("Arial", 14, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            // Closing through this button leaves IsLoginSuccessful false, and a modal caller
            // receives a non-OK DialogResult.
            btnClose.Click += (s, e) => this.Close();
            // Hover turns the close button red; leaving restores the title bar colour.
            btnClose.MouseEnter += (s, e) => btnClose.BackColor = Color.FromArgb(231, 76, 60);
            btnClose.MouseLeave += (s, e) => btnClose.BackColor = Color.FromArgb(45, 45, 45);

            titleBar.Controls.Add(btnClose);
            this.Controls.Add(titleBar);

            // 内容区域 - 调整间距
            var mainContainer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(30, 30, 30),
                Padding = new Padding(25) // 增加容器内边距
            };

            // LOGO区域
            pbLogo = new PictureBox
            {
                Size = new Size(150, 42),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            
            // 尝试加载LOGO
            try 
            {
                // Looks for the logo in an image subfolder next to the assembly. If the file is
                // absent or fails to load, the picture box stays empty and the layout is
                // unchanged.
                string imagePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "image", "Login_150x42.png");
                if (File.Exists(imagePath))
                {
                    pbLogo.Image = Image.FromFile(imagePath);
                }
            }
            catch { }

            // 标题文字
            var titleLabel = new Label
            {
                Text = VersionInfo.GetLoginTitle(),
                Font = new Font("Microsoft YaHei UI", 18, FontStyle.Bold),
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(25, 50),
                Size = new Size(330, 30)
            };

            // 副标题
            var subtitleLabel = new Label
            {
                Text = VersionInfo.GetProductDescription(),
                Font = new Font("Microsoft YaHei UI", 9),
                ForeColor = Color.FromArgb(150, 150, 150),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(25, 80),
                Size = new Size(330, 20)
            };

            // 用户名标签
            var usernameLabel = new Label
            {
                Text = "用户名",
                Font = new Font("Microsoft YaHei UI", 9),
                ForeColor = Color.FromArgb(200, 200, 200),
                Location = new Point(25, 130),
                AutoSize = true
            };
            
            // 用户名输入框 - 调整位置
            txtUsername = new TextBox
            {
                Font = new Font("Microsoft YaHei UI", 11),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(50, 50, 50),
                ForeColor = Color.White,
                Location = new Point(25, 150),
                Size = new Size(330, 28),
                Padding = new Padding(8, 6, 8, 6)
            };

            // 密码标签
            var passwordLabel = new Label
            {
                Text = "密码",
                Font = new Font("Microsoft YaHei UI", 9),
                ForeColor = Color.FromArgb(200, 200, 200),
                Location = new Point(25, 190),
                AutoSize = true
            };
            
            // 密码输入框 - 调整位置
            txtPassword = new TextBox
            {
                Font = new Font("Microsoft YaHei UI", 11),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(50, 50, 50),
                ForeColor = Color.White,
                Location = new Point(25, 210),
                Size = new Size(330, 28),
                Padding = new Padding(8, 6, 8, 6),
                UseSystemPasswordChar = true
            };

            // 启用"记住密码"选项 - 避免布局问题
            chkRememberMe = new CheckBox
            {
                Text = "记住密码",
                Font = new Font("Microsoft YaHei UI", 9),
                ForeColor = Color.FromArgb(200, 200, 200),
                Location = new Point(25, 250),
                AutoSize = true,
                BackColor = Color.Transparent
            };

            // 自动登录选项
            chkAutoLogin = new CheckBox
            {
                Text = "自动登录",
                Font = new Font("Microsoft YaHei UI", 9),
                ForeColor = Color.FromArgb(200, 200, 200),
                Location = new Point(150, 250),
                AutoSize = true,
                BackColor = Color.Transparent
            };
            // Ticking auto-login also ticks remember-password, because the auto-login flag is
            // saved only in the remember branch of BtnLogin_Click. Unticking auto-login leaves
            // remember-password as it is.
            chkAutoLogin.CheckedChanged += (s, e) => {
                if (chkAutoLogin.Checked)
                    chkRememberMe.Checked = true;
            };

            // 用户协议同意框
            chkAgreement = new CheckBox
            {
                Text = "我已阅读并同意",
                Font = new Font("Microsoft YaHei UI", 9),
                ForeColor = Color.FromArgb(200, 200, 200),
                Location = new Point(25, 280),
                AutoSize = true,
                BackColor = Color.Transparent,
                Checked = true
            };

            // 用户协议链接
            linkAgreement = new LinkLabel
            {
                Text = "《用户协议与免责声明》",
                Font = new Font("Microsoft YaHei UI", 9),
                ForeColor = Color.FromArgb(135, 206, 250), // 浅天蓝色，更高辨识度
                LinkColor = Color.FromArgb(135, 206, 250),
                ActiveLinkColor = Color.FromArgb(173, 216, 230), // 更浅的蓝色
                VisitedLinkColor = Color.FromArgb(135, 206, 250),
                Location = new Point(130, 280), // 调整位置以适配新布局
                AutoSize = true,
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent
            };
            
            // 添加协议链接点击事件
            linkAgreement.LinkClicked += (s, e) => {
                // Opens the page with the shell's default handler; if that fails, the address is
                // shown in a warning box so the user can open it by hand.
                try {
                    // 打开用户协议网页
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://www.plugin-portal.example/APP/GHChinese/UserAgreement.html",
                        UseShellExecute = true
                    });
                }
                catch (System.Exception ex) {
                    MessageBox.Show("无法打开用户协议页面：" + ex.Message + "\n\n请手动访问：https://www.plugin-portal.example/APP/GHChinese/UserAgreement.html", "打开失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            // 登录按钮
            btnLogin = new Button
            {
                Text = "登录",
                Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(52, 152, 219),
                Size = new Size(330, 40), // 增加按钮高度
                Location = new Point(25, 310), // 调整按钮位置
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Enabled = true, // 确保启用
                Visible = true, // 确保可见
                TabIndex = 0
            };
            // The Paint handler below fills the whole button and draws its own fixed caption
            // instead of Text, so a caption change has to be made there as well.
            btnLogin.FlatAppearance.BorderSize = 0;
            btnLogin.Click += BtnLogin_Click;
            btnLogin.Paint += (s, e) => {
                using (var brush = new LinearGradientBrush(
                    new Point(0, 0),
                    new Point(0, btnLogin.Height),
                    Color.FromArgb(52, 152, 219),
                    Color.FromArgb(41, 128, 185)))
                {
                    // The gradient runs from top to bottom, from the lighter blue to the darker
                    // one.
                    e.Graphics.FillRectangle(brush, 0, 0, btnLogin.Width, btnLogin.Height);
                }
                
                using (var brush = new SolidBrush(Color.White))
                using (var font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold))
                {
                    var text = "登录";
                    var textSize = e.Graphics.MeasureString(text, font);
                    // Centres the caption. Example: a 330x40 button with a caption measuring 40x22
                    // gives x = (330 - 40) / 2 = 145 and y = (40 - 22) / 2 = 9.
                    var x = (btnLogin.Width - textSize.Width) / 2f;
                    var y = (btnLogin.Height - textSize.Height) / 2f;
                    e.Graphics.DrawString(text, font, brush, x, y);
                }
            };
            
            // 注册链接
            var linkRegister = new LinkLabel
            {
                Text = "注册账号",
                Font = new Font("Microsoft YaHei UI", 9),
                ForeColor = Color.FromArgb(135, 206, 250), // 浅天蓝色，与协议链接统一
                LinkColor = Color.FromArgb(135, 206, 250),
                ActiveLinkColor = Color.FromArgb(173, 216, 230), // 更浅的蓝色
                VisitedLinkColor = Color.FromArgb(135, 206, 250),
                Location = new Point(25, 370), // 左对齐
                AutoSize = true,
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent
            };
            // Same open-or-show-address pattern as the agreement link.
            linkRegister.LinkClicked += (s, e) => {
                try {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://www.plugin-portal.example/login/?action=register",
                        UseShellExecute = true
                    });
                }
                catch (System.Exception ex) {
                    MessageBox.Show("无法打开注册页面：" + ex.Message + "\n\n请手动访问：https://www.plugin-portal.example/login/?action=register", "打开失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            // 忘记密码链接
            var linkForgotPassword = new LinkLabel
            {
                Text = "忘记密码？",
                Font = new Font("Microsoft YaHei UI", 9),
                ForeColor = Color.FromArgb(255, 99, 71), // 番茄橙色，更醒目
                LinkColor = Color.FromArgb(255, 99, 71),
                ActiveLinkColor = Color.FromArgb(255, 69, 0), // 深橙红色
                VisitedLinkColor = Color.FromArgb(255, 99, 71),
                Location = new Point(275, 370), // 右对齐，确保在按钮下方
                AutoSize = true,
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent
            };
            // Same open-or-show-address pattern as the agreement link.
            linkForgotPassword.LinkClicked += (s, e) => {
                try {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://www.plugin-portal.example/login/?action=password",
                        UseShellExecute = true
                    });
                }
                catch (System.Exception ex) {
                    MessageBox.Show("无法打开密码重置页面：" + ex.Message + "\n\n请手动访问：https://www.plugin-portal.example/login/?action=password", "打开失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            
            // 状态标签 - 调整位置确保完全在窗口内
            lblStatus = new Label
            {
                Font = new Font("Microsoft YaHei UI", 9),
                ForeColor = Color.FromArgb(231, 76, 60),
                TextAlign = ContentAlignment.MiddleCenter,
                Height = 20,
                Location = new Point(25, 400), // 直接设置固定位置，避免重新定位时的问题
                Size = new Size(330, 40),
                BackColor = Color.Transparent
            };

            // 添加所有控件到主容器
            mainContainer.Controls.Add(pbLogo);
            // The add order has no effect on position, because AdjustLayout places every control
            // explicitly.
            mainContainer.Controls.Add(titleLabel);
            mainContainer.Controls.Add(subtitleLabel);
            mainContainer.Controls.Add(usernameLabel);
            mainContainer.Controls.Add(txtUsername);
            mainContainer.Controls.Add(passwordLabel);
            mainContainer.Controls.Add(txtPassword);
            mainContainer.Controls.Add(chkRememberMe);
            mainContainer.Controls.Add(chkAutoLogin);
            mainContainer.Controls.Add(chkAgreement);
            mainContainer.Controls.Add(linkAgreement);
            mainContainer.Controls.Add(btnLogin);
            mainContainer.Controls.Add(linkRegister);
            mainContainer.Controls.Add(linkForgotPassword);
            mainContainer.Controls.Add(lblStatus);

            this.Controls.Add(mainContainer);
            
            // 布局调整
            void AdjustLayout()
            {
                // 基础间距
                int baseSpacing = 5; // 加大间距，快增加5个像素
                
                // 从上到下排列
                pbLogo.Location = new Point((mainContainer.Width - pbLogo.Width) / 2, 34 + baseSpacing);
                
                // Each row is placed from the Bottom of the previous control, so any height change
                // shifts everything below it. Example: the logo at y = 34 + 5 = 39 with height 42
                // ends at 81. The title then starts at 81 + 10 + 5 = 96 and ends at 126, so the
                // subtitle starts at 126 + 5 + 5 = 136.
                titleLabel.Location = new Point(25, pbLogo.Bottom + 10 + baseSpacing);
                
                subtitleLabel.Location = new Point(25, titleLabel.Bottom + 5 + baseSpacing);
                
                // Each label and box pair gets a 20-pixel gap above the label and 5 pixels between
                // the label and its box.
                int yPos = subtitleLabel.Bottom + 20;
                
                usernameLabel.Location = new Point(25, yPos);
                
                txtUsername.Location = new Point(25, usernameLabel.Bottom + 5);
                
                yPos = txtUsername.Bottom + 20;
                
                passwordLabel.Location = new Point(25, yPos);
                
                txtPassword.Location = new Point(25, passwordLabel.Bottom + 5);
                
                yPos = txtPassword.Bottom + 15;
                
                chkRememberMe.Location = new Point(25, yPos);
                // Auto-login sits at a fixed x of 150; it is not derived from the
                // remember-password box's width.
                chkAutoLogin.Location = new Point(150, yPos);
                
                yPos = chkRememberMe.Bottom + 10;
                
                chkAgreement.Location = new Point(25, yPos);
                // The agreement link follows the checkbox's autosized right edge, so it moves with
                // the length of the checkbox text.
                linkAgreement.Location = new Point(chkAgreement.Right + 5, yPos);
                
                yPos = chkAgreement.Bottom + 20;
                
                // The button is 40 high, so the links below start 60 pixels under its top.
                btnLogin.Location = new Point(25, yPos);
                
                // 注册账号和忘记密码链接布局
                yPos = btnLogin.Bottom + 20;
                
                // 注册账号链接：左对齐
                linkRegister.Location = new Point(25, yPos);
                
                // 忘记密码链接：右对齐，与注册账号链接水平对齐
                linkForgotPassword.Location = new Point(275, yPos);  // 右侧位置
                
                // 下方容纳
                lblStatus.Location = new Point(25, yPos + 30);
            }

            // 初始布局
            AdjustLayout();

            // 窗口大小变化时重新布局
            mainContainer.Resize += (s, e) => AdjustLayout();

            // 拖动窗口
            titleBar.MouseDown += (s, e) => {
                // Releasing mouse capture and sending a non-client left-button-down with the
                // caption hit-test lets Windows run its own move loop. This is how the borderless
                // form is dragged by the custom title bar.
                if (e.Button == MouseButtons.Left)
                {
                    NativeMethods.ReleaseCapture();
                    NativeMethods.SendMessage(this.Handle, NativeMethods.WM_NCLBUTTONDOWN, NativeMethods.HT_CAPTION, 0);
                }
            };

            // Credentials are applied on Load rather than in the constructor, so the window handle
            // exists for SetWindowPos and the timer.
            Load += LoginForm_Load;
        }

        /// <summary>
        /// Fills the fields from Settings first. All three values are then replaced from the
        /// credentials file whenever that file can be read, so Settings matter only when the file
        /// is missing or unreadable. The auto-login flag comes only from the file.
        /// </summary>
        private void LoginForm_Load(object sender, EventArgs e)
        {
            // 确保登录窗口置顶显示
            this.TopMost = true;
            this.BringToFront();
            // 使用Win32 API将窗口置顶（HWND_TOPMOST，SWP_NOMOVE | SWP_NOSIZE）
            NativeMethods.SetWindowPos(this.Handle, new IntPtr(NativeMethods.HWND_TOPMOST), 0, 0, 0, 0, NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE);

            // 先从Settings加载凭据
            string savedUsername = "";
            string savedPassword = "";
            bool autoLogin = false;

            try
            {
                savedUsername = Settings.Default.SavedUsername;
                savedPassword = Settings.Default.SavedPassword;
                if (!string.IsNullOrEmpty(savedPassword))
                {
                    try
                    {
                        // Settings holds the same protected Base64 form as the file. If decoding
                        // or unprotecting fails, the stored text is used as the password
                        // unchanged.
                        savedPassword = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(savedPassword), null, DataProtectionScope.CurrentUser));
                    }
                    catch
                    {
                        // 旧版直接保存的密码
                    }
                }
            }
            catch (System.Exception ex)
            {
            }

            // 强制从备份文件加载（更可靠）
            try
            {
                var backupCredentials = LoadUserCredentialsFromFile();
                if (backupCredentials != null)
                {
                    savedUsername = backupCredentials.Username;
                    savedPassword = backupCredentials.Password;
                    autoLogin = backupCredentials.AutoLogin;
                }
            }
            catch (System.Exception ex)
            {
            }

            // 加载保存的用户名和密码
            if (!string.IsNullOrEmpty(savedUsername))
            {
                // The password and auto-login are applied only when a username exists; a saved
                // password without a username is ignored.
                txtUsername.Text = savedUsername;

                // 如果有保存的密码，也加载并启用记住选项
                if (!string.IsNullOrEmpty(savedPassword))
                {
                    txtPassword.Text = savedPassword;
                    // Restoring a password implies it was remembered, so the box is ticked to keep
                    // it saved on the next successful login.
                    chkRememberMe.Checked = true; // 如果保存了密码，自动启用记住密码选项
                    chkAutoLogin.Checked = autoLogin; // 设置自动登录选项

                    // 让登录按钮获得焦点
                    btnLogin.Focus();

                    // 如果启用了自动登录，则自动执行登录
                    if (autoLogin && !_disableAutoLogin)
                    {
                        // 使用定时器延迟执行，确保UI完全加载
                        var autoLoginTimer = new System.Windows.Forms.Timer();
                        // The 1.5-second delay lets the form finish showing before the login
                        // starts. The Tick handler stops and disposes the timer first, so it fires
                        // only once.
                        autoLoginTimer.Interval = 1500; // 1.5秒后执行
                        autoLoginTimer.Tick += (timerSender, timerE) => {
                            autoLoginTimer.Stop();
                            autoLoginTimer.Dispose();
                            // 确保自动登录时强制勾选用户协议
                            if (!chkAgreement.Checked)
                            {
                                // Ticks the agreement box so the agreement check in BtnLogin_Click
                                // cannot block the automatic login.
                                chkAgreement.Checked = true;
                            }
                            // 先激活窗口，确保登录界面在最前面
                            this.Show();
                            this.BringToFront();
                            this.Activate();
                            // Calling the click handler directly runs the same validation, server
                            // call and save logic as a manual click.
                            BtnLogin_Click(btnLogin, EventArgs.Empty);
                        };
                        // 定时器触发前关闭窗口：取消自动登录
                        FormClosed += (closedSender, closedE) => autoLoginTimer.Dispose();
                        // If the form closes before the first tick, the FormClosed handler
                        // disposes the timer and the login never runs.
                        autoLoginTimer.Start();
                    }
                }
                else
                {
                    // 没有保存的密码，聚焦到密码框
                    txtPassword.Focus();
                }
            }
            else
            {
                // 没有保存的用户名，聚焦到用户名框
                txtUsername.Focus();
            }
        }

        /// <summary>
        /// Validates the username, then the password, then the agreement, and stops at the first
        /// failure with a red status and focus on that control. It then disables the button for the
        /// server call. The finally block re-enables it whether the call succeeded, failed or
        /// threw.
        /// </summary>
        private async void BtnLogin_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtUsername.Text))
            {
                ShowStatus("请输入用户名", true);
                txtUsername.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(txtPassword.Text))
            {
                ShowStatus("请输入密码", true);
                txtPassword.Focus();
                return;
            }

            // 检查是否同意用户协议
            if (!chkAgreement.Checked)
            {
                ShowStatus("请先同意用户协议与免责声明", true);
                chkAgreement.Focus();
                return;
            }

            btnLogin.Enabled = false;
            btnLogin.Text = "登录中...";
            ShowStatus("正在登录...", false);

            try
            {
                // The username is trimmed before sending and saving; the password is sent exactly
                // as typed, spaces included.
                var response = await UserAuthService.Instance.LoginAsync(txtUsername.Text.Trim(), txtPassword.Text);
                
                if (response.success)
                {
                    // 总是尝试保存用户名和记住状态
                    if (chkRememberMe.Checked)
                    {
                        // 保存用户名
                        Settings.Default.SavedUsername = txtUsername.Text.Trim();
                        // When remember is ticked, the protected password goes to Settings and,
                        // with the auto-login flag, to the file. Each save's failure is swallowed,
                        // so a successful login still completes.
                        Settings.Default.SavedPassword = ProtectPassword(txtPassword.Text); // 保存密码
                        
                        // 尝试保存到Settings，添加异常处理
                        try
                        {
                            Settings.Default.Save();
                        }
                        catch (System.Exception settingsEx)
                        {
                            // 忽略相关错误，主要依赖备份文件
                        }
                        
                        // 同时保存到备份文件（主要方法，确保可靠性）
                        try
                        {
                            // The file is the only store that keeps AutoLogin; it re-protects the
                            // plain password itself.
                            SaveUserCredentialsToFile(txtUsername.Text.Trim(), txtPassword.Text, chkAutoLogin.Checked);
                        }
                        catch (System.Exception backupEx)
                        {
                            // 即使备份保存失败，也不影响登录流程
                        }
                    }
                    else
                    {
                        // 清除保存的用户名和密码
                        Settings.Default.SavedUsername = "";
                        // When remember is unticked, both stores are wiped, which also turns
                        // auto-login off for the next start.
                        Settings.Default.SavedPassword = "";
                        try
                        {
                            Settings.Default.Save();
                        }
                        catch (System.Exception) { }
                        
                        // 清除备份文件
                        try
                        {
                            ClearUserCredentialsFile();
                        }
                        catch (System.Exception) { }
                    }
                    ShowStatus("登录成功！", false);
                    // The conflict flag comes from the server response; if conflict_message is
                    // null, the built-in text is shown instead.
                    if (response.data.device_conflict)
                    {
                        MessageBox.Show(
                            response.data.conflict_message ?? "检测到在其他设备登录，已强制下线其他设备。",
                            "设备登录提示",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                    
                    // The pause keeps the green success text visible before closing. DialogResult
                    // is set before Close so a modal caller receives OK.
                    await Task.Delay(500); // 延迟让用户看到成功消息
                    IsLoginSuccessful = true;
                    Username = txtUsername.Text.Trim();
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // On a rejected login the server's message is shown, and the password is
                    // selected so it can be retyped.
                    ShowStatus(response.message, true);
                    txtPassword.Focus();
                    txtPassword.SelectAll();
                }
            }
            catch (Exception ex)
            {
                // 特殊处理Settings相关的错误
                if (ex.Message.Contains("Unable to save config") || ex.Message.Contains("DefaultDomai"))
                {
                    ShowStatus("登录成功，但无法保存登录信息。这可能是由于系统权限问题导致的，不影响正常使用。", false);
                    await Task.Delay(500); // 延迟让用户看到成功消息
                    IsLoginSuccessful = true;
                    Username = txtUsername.Text.Trim();
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                ShowStatus($"登录失败: {ex.Message}", true);
            }
            finally
            {
                btnLogin.Enabled = true;
                btnLogin.Text = "登录";
            }
        }

        private void ShowStatus(string message, bool isError)
        {
            lblStatus.Text = message;
            // Errors show in red, and progress or success in green, replacing the label's initial
            // colour.
            lblStatus.ForeColor = isError ? Color.Red : Color.Green;
        }

        /// <summary>
        /// Clips the window to a rectangle with rounded corners 10 pixels in diameter, built from
        /// four quarter arcs running clockwise from the top-left. The Region is rebuilt on every
        /// paint, so it follows size changes.
        /// </summary>
        private void LoginForm_Paint(object sender, PaintEventArgs e)
        {
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddArc(0, 0, 10, 10, 180, 90);
                path.AddArc(Width - 10, 0, 10, 10, 270, 90);
                path.AddArc(Width - 10, Height - 10, 10, 10, 0, 90);
                path.AddArc(0, Height - 10, 10, 10, 90, 90);
                path.CloseFigure();
                Region = new Region(path);
            }
        }

        // 获取备份配置文件路径
        private string GetBackupConfigPath()
        {
            // Builds the same path as GetStaticBackupConfigPath, including the folder creation,
            // migration and fallback, so the form and the static helpers share one file.
            try
            {
                // 使用用户应用数据目录，确保有写入权限
                string backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GHChinese");
                if (!Directory.Exists(backupDir))
                {
                    Directory.CreateDirectory(backupDir);
                }
                string backupPath = Path.Combine(backupDir, "user_credentials.json");

                // 兼容旧版：如果新位置不存在，尝试从旧位置迁移（程序目录）
                TryMigrateCredentialsFromOldLocation(backupPath);

                return backupPath;
            }
            catch
            {
                // 如果无法访问用户目录，回退到原始方式
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GHChinese_user_credentials.json");
            }
        }

        // 保存用户名和密码到备份文件
        private void SaveUserCredentialsToFile(string username, string password, bool autoLogin = false)
        {
            // Overwrites the whole file on each call. Unlike the other file helpers it rethrows,
            // and BtnLogin_Click catches the exception.
            try
            {
                string backupPath = GetBackupConfigPath();

                // 密码经Windows数据保护（当前用户）加密后以Base64存储
                var encrypted = new UserCredentials
                {
                    Username = username,
                    Password = ProtectPassword(password), // 加密后Base64编码
                    AutoLogin = autoLogin
                };
                // Indented JSON holds the three UserCredentials properties; the password is
                // already protected Base64 at this point.
                string encryptedJson = JsonConvert.SerializeObject(encrypted, Formatting.Indented);
                File.WriteAllText(backupPath, encryptedJson);
            }
            catch (System.Exception ex)
            {
                throw; // 重新抛出异常以便上层处理
            }
        }

        // 从备份文件加载用户名和密码
        private UserCredentials LoadUserCredentialsFromFile()
        {
            // Returns null when the file is absent, unreadable or holds JSON null. Otherwise it
            // returns a copy with the password decoded, or the raw object if the stored password
            // is not valid Base64.
            try
            {
                string backupPath = GetBackupConfigPath();
                if (File.Exists(backupPath))
                {
                    string encryptedJson = File.ReadAllText(backupPath);
                    var encrypted = JsonConvert.DeserializeObject<UserCredentials>(encryptedJson);
                    
                    if (encrypted != null)
                    {
                        // 解码密码
                        try
                        {
                            string decodedPassword = UnprotectPassword(encrypted.Password);
                            return new UserCredentials
                            {
                                Username = encrypted.Username,
                                Password = decodedPassword,
                                AutoLogin = encrypted.AutoLogin
                            };
                        }
                        catch
                        {
                            // 如果解码失败，可能是旧格式（直接存储的密码）
                            return encrypted;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
            }
            return null;
        }

        // 清除备份文件
        private void ClearUserCredentialsFile()
        {
            try
            {
                string backupPath = GetBackupConfigPath();
                if (File.Exists(backupPath))
                {
                    // Deleting the file drops the username, the password and the auto-login flag
                    // together.
                    File.Delete(backupPath);
                }
            }
            catch (System.Exception ex)
            {
            }
        }

        /// <summary>
        /// Deletes the whole credentials file, not just the flag, and leaves Settings untouched.
        /// The next form Load may still fill the fields from Settings, but auto-login stays off
        /// because only the file carries that flag.
        /// </summary>
        public static void ClearAutoLoginSettings()
        {
            try
            {
                string backupConfigPath = GetStaticBackupConfigPath();
                if (File.Exists(backupConfigPath))
                {
                    File.Delete(backupConfigPath);
                }
            }
            catch (System.Exception ex)
            {
            }
        }

        private static string ProtectPassword(string password)
        {
            // Null becomes an empty string before encryption. The result is bound to the current
            // Windows user, so only that user can unprotect it.
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password ?? ""), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        private static string UnprotectPassword(string stored)
        {
            // Base64 decoding happens outside the try, so invalid Base64 throws to the caller, and
            // the load methods then use the stored text as it is. Text that decodes but fails to
            // unprotect is returned as the UTF-8 reading of the decoded bytes.
            byte[] data = Convert.FromBase64String(stored);
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException)
            {
                // 旧格式：仅Base64编码
                return Encoding.UTF8.GetString(data);
            }
        }

        /// <summary>
        /// Shape of the JSON credentials file. Password holds protected Base64 text on disk, and
        /// plain text in objects returned by the load methods when decoding succeeded.
        /// </summary>
        public class UserCredentials
        {
            public string Username { get; set; }
            public string Password { get; set; }
            public bool AutoLogin { get; set; }
        }
    }
}
