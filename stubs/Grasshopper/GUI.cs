// 替身：Grasshopper.GUI（编辑器窗口、画布、功能区）的最小替身，只画出文字方框，不是真渲染器
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Ribbon;
using Grasshopper.Kernel;

namespace Grasshopper.GUI
{
    // 编辑器窗口：主菜单、Controls[0] 处唯一的功能区、画布工具栏、画布
    public class GH_DocumentEditor : Form
    {
        // 窗体设计器的组件容器，插件按字段名 components 在这里找 ToolTip
        private IContainer components = new Container();
        private readonly GH_Ribbon m_ribbon = new GH_Ribbon();
        private readonly ToolStrip m_canvasToolbar = new ToolStrip { Dock = DockStyle.None, GripStyle = ToolStripGripStyle.Hidden };
        private readonly GH_Canvas m_canvas = new GH_Canvas();

        /// <summary>
        /// Menu and toolbar entries are fixed labels with no click handlers, unlike Grasshopper's
        /// working menus.
        /// </summary>
        public GH_DocumentEditor()
        {
            Text = "Grasshopper - unnamed";
            ClientSize = new Size(1280, 800);
            var menu = new MenuStrip();
            foreach (var m in new[] {
                new[] { "File", "New Document", "Open Document...", "Save Document", "Close Document" },
                new[] { "Edit", "Undo", "Redo", "Copy", "Paste", "Select All" },
                new[] { "View", "Canvas Toolbar", "Zoom Extents" },
                new[] { "Display", "Preview", "Wires" },
                new[] { "Solution", "Disable Solver", "Recompute" },
                new[] { "Help", "About..." } })
                menu.Items.Add(new ToolStripMenuItem(m[0], null, m.Skip(1).Select(s => new ToolStripMenuItem(s)).ToArray()));
            foreach (var b in new[] { "Open File", "Save File", "Zoom Extents", "Sketch" })
                m_canvasToolbar.Items.Add(new ToolStripButton(b) { ToolTipText = b });
            Controls.Add(m_ribbon);
            Controls.Add(m_canvasToolbar);
            Controls.Add(m_canvas);
            Controls.Add(menu);
            MainMenuStrip = menu;
            Instances.DocumentEditor = this;
            Instances.ActiveCanvas = m_canvas;
        }

        // 功能区必须在 Controls[0]，停靠无法把工具栏和画布排在它下面，这里手动排
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            m_canvasToolbar.SetBounds(0, m_ribbon.Bottom, ClientSize.Width, m_canvasToolbar.PreferredSize.Height);
            m_canvas.SetBounds(0, m_canvasToolbar.Bottom, ClientSize.Width, Math.Max(0, ClientSize.Height - m_canvasToolbar.Bottom));
        }

        // 画一个带文字的方框
        internal static void DrawBox(Graphics g, Font font, string text, Rectangle box, Color fill)
        {
            using (var brush = new SolidBrush(fill)) g.FillRectangle(brush, box);
            g.DrawRectangle(Pens.DimGray, box);
            TextRenderer.DrawText(g, text ?? "", font, box, Color.Black, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        internal static int TextWidth(string text, Font font) => TextRenderer.MeasureText(text ?? "", font).Width + 10;
    }
}

namespace Grasshopper.GUI.Canvas
{
    // 画布：每个文档对象画成方框，上方是 Name，中间是 NickName，两侧是输入输出参数名
    public class GH_Canvas : Control
    {
        private const int RowHeight = 20;

        public GH_Canvas()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(212, 208, 200);
        }

        public GH_Document Document { get; set; }
        public GH_Viewport Viewport { get; } = new GH_Viewport();

        /// <summary>
        /// Unlike Grasshopper's canvas, this draws no wires, icons or grips, only boxes at each
        /// Pivot. Inputs split a body height of rows times 20 pixels. For example, three inputs and
        /// one output give a 60-pixel body with three 20-pixel input boxes and one 60-pixel output
        /// box.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Document == null) return;
            foreach (var obj in Document.Objects.Where(o => o.Attributes != null))
            {
                var inputs = (obj as IGH_Component)?.Params.Input ?? new List<IGH_Param>();
                var outputs = (obj as IGH_Component)?.Params.Output ?? new List<IGH_Param>();
                int inW = inputs.Select(p => GH_DocumentEditor.TextWidth(p.Name, Font)).DefaultIfEmpty(0).Max();
                int outW = outputs.Select(p => GH_DocumentEditor.TextWidth(p.Name, Font)).DefaultIfEmpty(0).Max();
                int midW = GH_DocumentEditor.TextWidth(obj.NickName, Font);
                int rows = Math.Max(1, Math.Max(inputs.Count, outputs.Count));
                var pivot = Point.Round(obj.Attributes.Pivot);
                var fill = obj.Attributes.Selected ? Color.FromArgb(140, 200, 80) : Color.FromArgb(190, 190, 190);
                TextRenderer.DrawText(e.Graphics, obj.Name, Font, new Point(pivot.X, pivot.Y - RowHeight), Color.Black);
                GH_DocumentEditor.DrawBox(e.Graphics, Font, obj.NickName, new Rectangle(pivot.X + inW, pivot.Y, midW, rows * RowHeight), fill);
                for (int i = 0; i < inputs.Count; i++)
                    GH_DocumentEditor.DrawBox(e.Graphics, Font, inputs[i].Name, new Rectangle(pivot.X, pivot.Y + i * rows * RowHeight / inputs.Count, inW, rows * RowHeight / inputs.Count), fill);
                for (int i = 0; i < outputs.Count; i++)
                    GH_DocumentEditor.DrawBox(e.Graphics, Font, outputs[i].Name, new Rectangle(pivot.X + inW + midW, pivot.Y + i * rows * RowHeight / outputs.Count, outW, rows * RowHeight / outputs.Count), fill);
            }
        }
    }

    // 视口：替身画布不缩放不平移，屏幕坐标即画布坐标
    public class GH_Viewport
    {
        /// <summary>
        /// Grasshopper's own viewport removes its zoom and pan here.
        /// </summary>
        public PointF UnprojectPoint(PointF point) => point;
    }
}

namespace Grasshopper.GUI.Ribbon
{
    // 功能区：上排标签页，下排当前标签页的面板，面板里是组件名方框，底部是面板名
    public class GH_Ribbon : Control
    {
        private const int TabHeight = 22, ItemHeight = 22, Rows = 3;
        private readonly List<GH_RibbonTab> m_tabs = new List<GH_RibbonTab>();
        private readonly List<KeyValuePair<Rectangle, GH_RibbonTab>> m_tabBoxes = new List<KeyValuePair<Rectangle, GH_RibbonTab>>();
        // 核心按字段名 m_panels 找全部面板（随标签页实时枚举）
        private readonly IEnumerable<GH_RibbonPanel> m_panels;

        public GH_Ribbon()
        {
            DoubleBuffered = true;
            Dock = DockStyle.Top;
            Height = TabHeight + (Rows + 1) * ItemHeight + 12;
            BackColor = Color.FromArgb(225, 225, 225);
            m_panels = m_tabs.SelectMany(t => t.Panels);
        }

        public List<GH_RibbonTab> Tabs => m_tabs;
        public GH_RibbonTab ActiveTab { get; set; }

        /// <summary>
        /// Grasshopper's ribbon shows icons, but this draws component names in text boxes. For
        /// example, seven items in a panel fill three columns holding 3, 3 and 1.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            var active = ActiveTab ?? m_tabs.FirstOrDefault();
            m_tabBoxes.Clear();
            int x = 4;
            foreach (var tab in m_tabs)
            {
                var box = new Rectangle(x, 2, GH_DocumentEditor.TextWidth(tab.Name, Font), TabHeight - 2);
                GH_DocumentEditor.DrawBox(g, Font, tab.Name, box, tab == active ? Color.White : Color.Gainsboro);
                m_tabBoxes.Add(new KeyValuePair<Rectangle, GH_RibbonTab>(box, tab));
                x = box.Right + 2;
            }
            if (active == null) return;
            x = 4;
            foreach (var panel in active.Panels)
            {
                int left = x, top = TabHeight + 4;
                // 组件按列排，每列 Rows 个，列宽取该列最长的名称
                for (int c = 0; c * Rows < panel.AllItems.Count; c++)
                {
                    var column = panel.AllItems.Skip(c * Rows).Take(Rows).ToList();
                    int w = column.Max(i => GH_DocumentEditor.TextWidth(i.Text, Font));
                    for (int r = 0; r < column.Count; r++)
                        GH_DocumentEditor.DrawBox(g, Font, column[r].Text, new Rectangle(x, top + r * ItemHeight, w, ItemHeight - 2), Color.WhiteSmoke);
                    x += w + 2;
                }
                x = Math.Max(x, left + GH_DocumentEditor.TextWidth(panel.Name, Font));
                GH_DocumentEditor.DrawBox(g, Font, panel.Name, new Rectangle(left, top + Rows * ItemHeight, x - left, ItemHeight - 4), Color.LightSteelBlue);
                x += 8;
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            foreach (var box in m_tabBoxes.Where(b => b.Key.Contains(e.Location)))
            {
                ActiveTab = box.Value;
                Invalidate();
            }
        }
    }

    public class GH_RibbonTab
    {
        private string m_nameFull;
        private string m_text;

        public GH_RibbonTab(string name)
        {
            m_nameFull = name;
            m_text = name;
        }

        public string NameFull => m_nameFull;
        public string Name { [MethodImpl(MethodImplOptions.NoInlining)] get => m_nameFull; set => m_nameFull = value; }
        public List<GH_RibbonPanel> Panels { get; } = new List<GH_RibbonPanel>();
    }

    public class GH_RibbonPanel
    {
        private string m_name;

        public GH_RibbonPanel(string name) => m_name = name;

        public string Name { [MethodImpl(MethodImplOptions.NoInlining)] get => m_name; set => m_name = value; }
        // 面板标题即面板名（核心按属性名 Title 查找）
        public string Title { get => m_name; set => m_name = value; }
        public List<GH_RibbonItem> AllItems { get; } = new List<GH_RibbonItem>();
    }

    public class GH_RibbonItem
    {
        public GH_RibbonItem(IGH_ObjectProxy proxy) => Proxy = proxy;

        public IGH_ObjectProxy Proxy { get; }
        internal string Text => Proxy?.Desc?.Name ?? Proxy?.Desc?.NickName;
    }

    // 组件库下拉菜单；插件按类型名与字段名 m_dropdown 查找它
    public class GH_ComponentLibrary
    {
        private ToolStripDropDown m_dropdown;
    }
}

// 以下命名空间在真 Grasshopper 中有内容，本项目只 using 它们
namespace Grasshopper.GUI.Base { internal static class 占位 { } }
namespace Grasshopper.GUI.Gradient { internal static class 占位 { } }
namespace Grasshopper.GUI.Canvas.Interaction { internal static class 占位 { } }
namespace Grasshopper.GUI.Canvas.SaveImageExtension { internal static class 占位 { } }
