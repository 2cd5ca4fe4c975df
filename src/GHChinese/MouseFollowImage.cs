/*
 * Shows a small "创建" label that tracks the mouse cursor in a borderless, always-on-top window. The
 * constructor builds the window and loads the label image, preferring a PNG beside the assembly
 * and otherwise drawing a 50×14 rounded black badge. Show puts the image in the window's
 * PictureBox, makes the window visible and starts a 16 ms WinForms timer whose ticks move the
 * window to an offset from the cursor, flipping to the opposite side near screen edges. Hide and
 * Dispose stop the timer and hide the window, and isActive gates each tick. The constructor and
 * public methods swallow their own exceptions, so a failure leaves the label missing instead of
 * throwing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;

namespace GHChinese
{
    /// <summary>
    /// 鼠标跟随图片类
    /// 负责加载并显示"创建"图片，实现鼠标跟随效果
    /// </summary>
    public class MouseFollowImage : IDisposable
    {
        #region 字段
        /// <summary>
        /// Created once in the constructor and null only if that failed; moving this window, not
        /// the picture inside it, is what makes the label follow the cursor.
        /// </summary>
        private Form overlayForm = null;
        private PictureBox pictureBox = null;
        /// <summary>
        /// Set by Show and cleared by Hide; UpdateMousePosition checks it so a tick arriving after
        /// Hide does nothing.
        /// </summary>
        private bool isActive = false;
        /// <summary>
        /// Owned by this class and disposed in Dispose; the PictureBox only references it.
        /// </summary>
        private Image quickCreationImage = null;
        private string imagePath = null;
        /// <summary>
        /// Holds at most one timer: StartMouseTracking disposes any previous one before creating
        /// another, so calling Show twice does not stack tick handlers.
        /// </summary>
        private Timer mouseTrackingTimer = null;
        #endregion

        #region 构造函数和初始化
        public MouseFollowImage()
        {
            InitializeOverlayForm();
            LoadQuickCreationImage();
        }

        /// <summary>
        /// 初始化覆盖窗体
        /// </summary>
        private void InitializeOverlayForm()
        {
            try
            {
                overlayForm = new Form()
                {
                    FormBorderStyle = FormBorderStyle.None,
                    BackColor = Color.Magenta,
                    TransparencyKey = Color.Magenta, // 洋红色作为透明色
                    TopMost = true,
                    ShowInTaskbar = false,
                    Visible = false,
                    StartPosition = FormStartPosition.Manual,
                    Location = new Point(0, 0),
                    Size = new Size(50, 14), // 与图片同大，随鼠标移动窗体本身（Mono 下透明色与鼠标穿透无效，全屏覆盖会挡住画布）
                    AllowTransparency = true
                };

                // The extended styles are applied on Load because the window handle exists by
                // then; OR-ing keeps the existing style bits while adding WS_EX_TRANSPARENT, which
                // lets mouse clicks pass through to the windows underneath, and the layered-window
                // bit.
                overlayForm.Load += (s, e) =>
                {
                    try
                    {
                        // 设置扩展样式（鼠标穿透和分层窗口）
                        int extendedStyle = GetWindowLong(overlayForm.Handle, GWL_EXSTYLE);
                        SetWindowLong(overlayForm.Handle, GWL_EXSTYLE,
                            extendedStyle | WS_EX_TRANSPARENT | WS_EX_LAYERED);
                    }
                    catch (Exception)
                    {
                    }
                };

                // 创建PictureBox控件
                pictureBox = new PictureBox()
                {
                    Size = new Size(50, 14),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.Transparent,
                    Visible = false
                };

                // The PictureBox keeps its default location at the window's top-left corner and
                // has the same 50×14 size, so it fills the window.
                overlayForm.Controls.Add(pictureBox);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 加载"快速创建"图片（直接加载 PNG）
        /// </summary>
        private void LoadQuickCreationImage()
        {
            try
            {
                // The image folder is resolved relative to the executing assembly's location, not
                // the current working directory.
                string currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // 优先使用用户提供的 PNG 文件
                imagePath = Path.Combine(currentDir, "image", "Quick Creation.png");

                if (File.Exists(imagePath))
                {
                    // 直接加载 PNG（已包含透明通道）
                    using (var originalImage = Image.FromFile(imagePath))
                    {
                        // Copying into a new Bitmap and disposing the original releases the file
                        // lock that Image.FromFile holds, so only the in-memory copy is kept and
                        // shown.
                        quickCreationImage = new Bitmap(originalImage);
                        return;
                    }
                }
                else
                {
                    // Also reached through the catch below, e.g. when the file exists but cannot
                    // be loaded as an image.
                    CreateDefaultImage();
                }
            }
            catch (Exception)
            {
                CreateDefaultImage();
            }
        }


        /// <summary>
        /// 创建默认的"创建"图片（当 PNG 文件不存在时使用）
        /// </summary>
        private void CreateDefaultImage()
        {
            try
            {
                // If Bitmap creation fails the field stays null and Show returns without showing
                // anything; if drawing fails later, the partly drawn bitmap is still used.
                quickCreationImage = new Bitmap(50, 14);

                using (Graphics g = Graphics.FromImage(quickCreationImage))
                {
                    // 清除为透明
                    g.Clear(Color.Transparent);

                    // 设置高质量渲染
                    g.SmoothingMode = SmoothingMode.AntiAlias;

                    // 绘制圆角矩形背景（50x14）
                    using (GraphicsPath path = CreateRoundedRectanglePath(0, 0, 50, 14, 4))
                    {
                        // 填充黑色背景
                        using (SolidBrush brush = new SolidBrush(Color.Black))
                        {
                            g.FillPath(brush, path);
                        }

                        // 绘制边框（主题色）
                        using (Pen pen = new Pen(Color.FromArgb(255, 50, 100, 200), 2))
                        {
                            g.DrawPath(pen, path);
                        }
                    }

                    // 绘制文字（中文）
                    using (SolidBrush textBrush = new SolidBrush(Color.White))
                    {
                        using (Font font = new Font("微软雅黑", 8, FontStyle.Bold))
                        {
                            string text = "创建";
                            SizeF textSize = g.MeasureString(text, font);
                            // Centering example: if the text measures 26×13, x = (50−26)/2 = 12
                            // and y = (14−13)/2 = 0.5.
                            float x = (50 - textSize.Width) / 2;
                            float y = (14 - textSize.Height) / 2;
                            g.DrawString(text, font, textBrush, x, y);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// 显示鼠标跟随图片
        /// </summary>
        public void Show()
        {
            try
            {
                // These can be null only if construction failed, in which case Show does nothing
                // and IsActive stays false.
                if (overlayForm == null || pictureBox == null || quickCreationImage == null)
                {
                    return;
                }

                // Set before the timer starts so the first tick is not discarded by
                // UpdateMousePosition.
                isActive = true;

                // 设置图片
                pictureBox.Image = quickCreationImage;
                pictureBox.Visible = true;

                // 显示覆盖窗体
                overlayForm.Visible = true;
                // Showing the window does not move it; it stays at its last location (initially
                // 0,0) until the first timer tick about 16 ms later.
                overlayForm.BringToFront();

                // 开始鼠标跟踪
                StartMouseTracking();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 隐藏鼠标跟随图片
        /// </summary>
        public void Hide()
        {
            try
            {
                isActive = false;
                // The timer is stopped and discarded rather than paused, so a later Show creates a
                // fresh one.
                StopMouseTracking();

                if (pictureBox != null)
                {
                    pictureBox.Visible = false;
                }

                if (overlayForm != null)
                {
                    overlayForm.Visible = false;
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region 鼠标跟踪
        /// <summary>
        /// 开始鼠标跟踪
        /// </summary>
        private void StartMouseTracking()
        {
            try
            {
                // 停止现有的定时器
                if (mouseTrackingTimer != null)
                {
                    mouseTrackingTimer.Stop();
                    mouseTrackingTimer.Dispose();
                }

                // 创建并启动高频定时器（约60Hz）
                mouseTrackingTimer = new Timer()
                {
                    Interval = 16 // 约60帧/秒
                };
                // A WinForms Timer raises Tick through the message loop of the thread that created
                // it, which lets the handler move the form without marshaling.
                mouseTrackingTimer.Tick += UpdateMousePosition;
                mouseTrackingTimer.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 停止鼠标跟踪
        /// </summary>
        private void StopMouseTracking()
        {
            try
            {
                if (mouseTrackingTimer != null)
                {
                    mouseTrackingTimer.Stop();
                    mouseTrackingTimer.Dispose();
                    // Nulling the field makes later calls, such as the second one in Dispose, skip
                    // the disposal.
                    mouseTrackingTimer = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 更新鼠标位置
        /// </summary>
        private void UpdateMousePosition(object sender, EventArgs e)
        {
            try
            {
                if (!isActive || pictureBox == null || overlayForm == null)
                    return;

                // 获取鼠标在屏幕坐标系中的位置
                var mousePos = Cursor.Position;

                // 计算图片显示位置（光标右下方，不挡住点击）
                int offsetX = 12;
                int offsetY = 16;
                // Example: a cursor at (100, 200) puts the window at (112, 216), below and to the
                // right of the cursor.
                var displayPos = new Point(mousePos.X + offsetX, mousePos.Y + offsetY);

                // 确保图片不会超出光标所在屏幕的边界
                var screenBounds = Screen.FromPoint(mousePos).Bounds;

                // 调整X坐标（如果右侧超出屏幕，则显示在左侧）
                if (displayPos.X + pictureBox.Width > screenBounds.Right)
                {
                    // Example: with a right edge of 1920 and the cursor at x=1900, 1912+50 exceeds
                    // 1920, so X becomes 1900−50−12 = 1838 and the label sits left of the cursor.
                    displayPos.X = mousePos.X - pictureBox.Width - offsetX;
                }

                // 调整Y坐标（如果底部超出屏幕，则显示在上方）
                if (displayPos.Y + pictureBox.Height > screenBounds.Bottom)
                {
                    // Likewise with a bottom of 1080 and the cursor at y=1070, 1086+14 exceeds
                    // 1080, so Y becomes 1070−14−16 = 1040.
                    displayPos.Y = mousePos.Y - pictureBox.Height - offsetY;
                }

                // 更新位置
                overlayForm.Location = displayPos;
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region 状态属性
        /// <summary>
        /// 获取当前是否活动
        /// </summary>
        public bool IsActive => isActive;
        #endregion

        #region Win32 API
        /// <summary>
        /// GWL_EXSTYLE is the GetWindowLong index that selects the extended window styles; the two
        /// flags below are the standard click-through and layered-window style bits.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_LAYERED = 0x80000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        #endregion

        #region 工具方法
        /// <summary>
        /// 创建圆角矩形路径
        /// </summary>
        private GraphicsPath CreateRoundedRectanglePath(float x, float y, float width, float height, float radius)
        {
            GraphicsPath path = new GraphicsPath();

            // 限制半径不超过宽高的一半
            radius = Math.Min(radius, Math.Min(width / 2, height / 2));

            if (radius <= 0)
            {
                path.AddRectangle(new RectangleF(x, y, width, height));
            }
            else
            {
                // Each arc sweeps 90° inside a 2r square at one corner, going clockwise from the
                // left side; GraphicsPath joins consecutive arcs with straight edges and
                // CloseFigure adds the final left edge.
                path.AddArc(x, y, radius * 2, radius * 2, 180, 90);                    // 左上角
                path.AddArc(x + width - radius * 2, y, radius * 2, radius * 2, 270, 90);  // 右上角
                path.AddArc(x + width - radius * 2, y + height - radius * 2, radius * 2, radius * 2, 0, 90); // 右下角
                path.AddArc(x, y + height - radius * 2, radius * 2, radius * 2, 90, 90);  // 左下角
                path.CloseFigure();
            }

            // The caller owns the returned path and must dispose it, as CreateDefaultImage does
            // with using.
            return path;
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Hide already stops the timer, so the following StopMouseTracking finds the field
                // null and does nothing.
                Hide();
                StopMouseTracking();

                // 释放图片资源
                quickCreationImage?.Dispose();

                // 释放控件
                pictureBox?.Dispose();
                overlayForm?.Dispose();
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
