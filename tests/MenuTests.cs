using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GHChinese.Tests
{
    public class MenuTests
    {
        [Fact]
        public void Start_PutsMenuAndToolbarButtonsInPlace()
        {
            var editor = PluginHost.Start();
            var names = PluginHost.Invoke(() =>
            {
                var menu = (ToolStripMenuItem)editor.MainMenuStrip.Items["GHChineseMenu"];
                var toolbar = editor.Controls.OfType<ToolStrip>().First(t => !(t is MenuStrip));
                return menu.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text)
                    .Concat(toolbar.Items.Cast<ToolStripItem>().Where(i => i.Name.StartsWith("GHChinese")).Select(i => i.Text)).ToList();
            });
            Assert.Contains("关于", names);
            Assert.Contains("纯中文", names);
            Assert.Contains("英文", names);
        }
    }
}
