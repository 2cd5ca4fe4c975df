/*
 * Tests the component search form inside the plugin host. The form is created and shown on the
 * plugin's UI thread with a four-entry dictionary. It is searched by typing into its text box, and
 * results are read back from its list box and status label. Clicks are simulated by calling a
 * control's protected OnMouseClick through reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Xunit;

namespace GHChinese.Tests
{
    // 组件搜索窗口：在宿主中按英文名、按词库中文词搜索组件服务器，单击后在画布上单击放置
    public class ComponentSearchTests : IDisposable
    {
        private readonly ComponentSearchForm form;

        public ComponentSearchTests()
        {
            PluginHost.Start();
            EncryptedDictionaryManager.Instance.SaveLocalDictionary(new Dictionary<string, string>
            {
                ["Number Slider"] = "数值滑块", ["Construct Point"] = "构造点", ["Point"] = "点", ["Params"] = "参数"
            });
            form = PluginHost.Invoke(() => { var f = new ComponentSearchForm(new Point(0, 0)); f.Show(); return f; });
        }

        public void Dispose() => PluginHost.Invoke(() => form.Close());

        private T Find<T>() where T : Control => PluginHost.Invoke(() => form.Controls.OfType<T>().First());

        // 像用户一样在搜索框输入，等状态栏报出结果数
        private List<ComponentSearchResult> Search(string keyword)
        {
            var box = Find<TextBox>();
            // Clearing the text first means that setting the same keyword again is still a change;
            // the repeated 滑块 search relies on this to run again.
            PluginHost.Invoke(() => { box.ForeColor = Color.Black; box.Text = ""; box.Text = keyword; });
            PluginHost.WaitUntil(() => PluginHost.Invoke(() => form.Controls.OfType<Label>().Any(l => l.Text.StartsWith("找到"))));
            return PluginHost.Invoke(() => Find<ListBox>().Items.Cast<ComponentSearchResult>().ToList());
        }

        private static void Raise(Control control, string method, EventArgs args) =>
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args });

        [Fact]
        public void SearchByEnglishNameAndByChineseTerm()
        {
            var english = Search("point");
            Assert.Equal("Point", english[0].Name);
            Assert.Equal("点", english[0].ChineseName);
            Assert.Contains(english, r => r.Name == "Construct Point");
            // Compares each result with the next one, so results must be in non-increasing
            // Relevance.
            Assert.True(english.Zip(english.Skip(1), (a, b) => a.Relevance >= b.Relevance).All(x => x));

            var chinese = Search("滑块");
            Assert.Equal(new[] { "Number Slider" }, chinese.Select(r => r.Name));

            // 清空后再搜同一词走缓存：结果的图标仍可绘制（清空结果时未被释放）
            var cached = Search("滑块");
            Assert.Equal(24, PluginHost.Invoke(() => cached[0].ComponentIcon.Width));
        }

        [Fact]
        public void SearchWithoutHit_ListsNothing()
        {
            Assert.Empty(Search("zzqx"));
            Assert.Contains(PluginHost.Invoke(() => form.Controls.OfType<Label>().Select(l => l.Text).ToList()), t => t == "找到 0 个组件");
        }

        [Fact]
        public void ClickResultThenCanvas_PlacesComponentAtThatPoint()
        {
            // Turns the plugin's private static Chinese mode off, so the placed component keeps
            // its English name.
            typeof(GHChineseMenu).GetField("isChinese", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            Search("construct point");
            var list = Find<ListBox>();
            var canvas = Instances.ActiveCanvas;
            var before = PluginHost.Invoke(() => canvas.Document.Objects.ToList());

            PluginHost.Invoke(() => Raise(list, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 20, 10, 0)));
            PluginHost.WaitUntil(() => !PluginHost.Invoke(() => form.Visible)); // 放置模式：窗口隐藏，等画布单击
            PluginHost.Invoke(() => Raise(canvas, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 321, 234, 0)));

            var added = PluginHost.Invoke(() => canvas.Document.Objects.Except(before).ToList());
            Assert.Single(added);
            Assert.Equal("Construct Point", added[0].Name); // 英文模式下不汉化
            // The click is given in canvas control coordinates, and the pivot must equal that
            // point mapped to document coordinates by the viewport.
            Assert.Equal(canvas.Viewport.UnprojectPoint(new PointF(321, 234)), added[0].Attributes.Pivot);
            Assert.True(PluginHost.Invoke(() => form.Visible));
        }
    }
}
