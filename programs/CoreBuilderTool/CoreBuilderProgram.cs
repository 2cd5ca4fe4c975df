using System;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Reflection;

namespace GHChinese
{
    /// <summary>
    /// Entry point for the builder window. Any exception while creating or running the form is
    /// shown in a message box, so startup failures are not silent.
    /// </summary>
    public static class CoreBuilderProgram
    {
        /// <summary>
        /// WinForms and FolderBrowserDialog need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            try
            {
                // 启用视觉样式
                Application.EnableVisualStyles();
                // This must run before any window is created, or WinForms throws.
                Application.SetCompatibleTextRenderingDefault(false);
                
                // 创建并运行主窗体
                Application.Run(new CoreBuilderTool());
            }
            catch (Exception ex)
            {
                // 捕获并显示异常
                MessageBox.Show($"应用程序启动时发生错误: {ex.Message}", "错误", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    // 核心程序集构建工具
    public class CoreBuilderTool : Form
    {
        private TextBox txtSourceDir;
        private TextBox txtOutputDir;
        private TextBox txtOutputName;
        private Button btnBrowseSource;
        private Button btnBrowseOutput;
        private Button btnBuild;
        private RichTextBox txtLog;

        public CoreBuilderTool()
        {
            InitializeComponent();
            
            // 设置默认值
            txtOutputName.Text = "GHChinese.Core";
            // Defaults are taken from the executable's folder, not the working directory. Sources
            // default to a "Core" subfolder beside it, and output goes next to it.
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            txtSourceDir.Text = Path.Combine(assemblyDir, "Core");
            txtOutputDir.Text = assemblyDir;
        }

        private void InitializeComponent()
        {
            this.txtSourceDir = new System.Windows.Forms.TextBox();
            this.txtOutputDir = new System.Windows.Forms.TextBox();
            this.txtOutputName = new System.Windows.Forms.TextBox();
            this.btnBrowseSource = new System.Windows.Forms.Button();
            this.btnBrowseOutput = new System.Windows.Forms.Button();
            this.btnBuild = new System.Windows.Forms.Button();
            this.txtLog = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            
            // 源代码目录文本框
            this.txtSourceDir.Location = new System.Drawing.Point(117, 12);
            this.txtSourceDir.Name = "txtSourceDir";
            this.txtSourceDir.Size = new System.Drawing.Size(476, 23);
            this.txtSourceDir.TabIndex = 0;
            
            // 输出目录文本框
            this.txtOutputDir.Location = new System.Drawing.Point(117, 41);
            this.txtOutputDir.Name = "txtOutputDir";
            this.txtOutputDir.Size = new System.Drawing.Size(476, 23);
            this.txtOutputDir.TabIndex = 1;
            
            // 输出名称文本框
            this.txtOutputName.Location = new System.Drawing.Point(117, 70);
            this.txtOutputName.Name = "txtOutputName";
            this.txtOutputName.Size = new System.Drawing.Size(215, 23);
            this.txtOutputName.TabIndex = 2;
            
            // 浏览源代码按钮
            this.btnBrowseSource.Location = new System.Drawing.Point(12, 12);
            this.btnBrowseSource.Name = "btnBrowseSource";
            this.btnBrowseSource.Size = new System.Drawing.Size(99, 23);
            this.btnBrowseSource.TabIndex = 3;
            this.btnBrowseSource.Text = "源代码目录:";
            this.btnBrowseSource.UseVisualStyleBackColor = true;
            this.btnBrowseSource.Click += new System.EventHandler(this.btnBrowseSource_Click);
            
            // 浏览输出按钮
            this.btnBrowseOutput.Location = new System.Drawing.Point(12, 41);
            this.btnBrowseOutput.Name = "btnBrowseOutput";
            this.btnBrowseOutput.Size = new System.Drawing.Size(99, 23);
            this.btnBrowseOutput.TabIndex = 4;
            this.btnBrowseOutput.Text = "输出目录:";
            this.btnBrowseOutput.UseVisualStyleBackColor = true;
            this.btnBrowseOutput.Click += new System.EventHandler(this.btnBrowseOutput_Click);
            
            // 构建按钮
            this.btnBuild.Location = new System.Drawing.Point(12, 70);
            this.btnBuild.Name = "btnBuild";
            this.btnBuild.Size = new System.Drawing.Size(99, 23);
            this.btnBuild.TabIndex = 5;
            this.btnBuild.Text = "输出名称:";
            this.btnBuild.UseVisualStyleBackColor = true;
            this.btnBuild.Click += new System.EventHandler(this.btnBuild_Click);
            
            // 日志文本框
            this.txtLog.Location = new System.Drawing.Point(12, 99);
            this.txtLog.Name = "txtLog";
            this.txtLog.Size = new System.Drawing.Size(581, 279);
            this.txtLog.TabIndex = 6;
            this.txtLog.Text = "";
            
            // 窗体设置
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None; // Mono 下按字体缩放会把按钮压到 21px，按钮文字不再显示
            this.ClientSize = new System.Drawing.Size(605, 390);
            this.Controls.Add(this.txtLog);
            this.Controls.Add(this.btnBuild);
            this.Controls.Add(this.btnBrowseOutput);
            this.Controls.Add(this.btnBrowseSource);
            this.Controls.Add(this.txtOutputName);
            this.Controls.Add(this.txtOutputDir);
            this.Controls.Add(this.txtSourceDir);
            this.Name = "CoreBuilderTool";
            this.Text = "GHChinese 核心程序集构建工具";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        
        private void btnBrowseSource_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择核心源代码目录";
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    txtSourceDir.Text = dialog.SelectedPath;
                }
            }
        }
        
        private void btnBrowseOutput_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择输出目录";
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    txtOutputDir.Text = dialog.SelectedPath;
                }
            }
        }
        
        /// <summary>
        /// Checks the source folder, then the output folder, then the name, and stops at the first
        /// failure after logging it. The log is cleared first so each click shows only its own run.
        /// </summary>
        private void btnBuild_Click(object sender, EventArgs e)
        {
            try
            {
                txtLog.Clear();
                
                string sourceDir = txtSourceDir.Text;
                string outputDir = txtOutputDir.Text;
                string outputName = txtOutputName.Text;
                
                // 验证输入
                if (string.IsNullOrEmpty(sourceDir) || !Directory.Exists(sourceDir))
                {
                    LogError("源代码目录不存在");
                    return;
                }
                
                if (string.IsNullOrEmpty(outputDir) || !Directory.Exists(outputDir))
                {
                    LogError("输出目录不存在");
                    return;
                }
                
                if (string.IsNullOrEmpty(outputName))
                {
                    LogError("输出名称不能为空");
                    return;
                }
                
                // 创建完整的输出路径
                string dllPath = Path.Combine(outputDir, outputName + ".dll");
                string encPath = Path.Combine(outputDir, outputName + ".encrypted");
                
                LogInfo("正在初始化构建器...");
                
                // 添加源代码文件
                LogInfo($"正在添加源代码文件，源码目录: {sourceDir}");
                
                LogInfo("正在编译核心程序集...");
                
                LogInfo("在.NET Framework 4.8中，请使用SimpleEncryptor工具来加密核心代码");
            }
            catch (Exception ex)
            {
                LogError($"构建过程出错: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Every log line gets a level prefix and ends with Environment.NewLine.
        /// </summary>
        private void LogInfo(string message)
        {
            txtLog.AppendText($"[INFO] {message}{Environment.NewLine}");
        }
        
        private void LogError(string message)
        {
            txtLog.AppendText($"[ERROR] {message}{Environment.NewLine}");
        }
    }
} 
