// 替身：Grasshopper 宿主——读组件目录、加载插件并调用 PriorityLoad、打开带功能区和画布的编辑器窗口
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Ribbon;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Newtonsoft.Json;

namespace GrasshopperHost
{
    // 目录中的参数：名称、昵称、描述
    public class CatalogueParam
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
    }

    // 目录中的组件；OnCanvas 为真时放到画布的 (X, Y)
    public class CatalogueEntry : CatalogueParam
    {
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public List<CatalogueParam> Inputs { get; set; } = new List<CatalogueParam>();
        public List<CatalogueParam> Outputs { get; set; } = new List<CatalogueParam>();
        public bool OnCanvas { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
    }

    // 按目录条目创建的组件
    public class CatalogueComponent : GH_Component
    {
        public CatalogueComponent(CatalogueEntry entry) : base(entry.Name, entry.NickName, entry.Description, entry.Category, entry.SubCategory)
        {
            Params.Input.AddRange(entry.Inputs.Select(NewParam));
            Params.Output.AddRange(entry.Outputs.Select(NewParam));
        }

        private static IGH_Param NewParam(CatalogueParam param) => new Param_GenericObject { Name = param.Name, NickName = param.NickName, Description = param.Description };
    }

    // 组件服务器里的一项
    public class CatalogueProxy : IGH_ObjectProxy
    {
        private readonly CatalogueEntry m_entry;

        public CatalogueProxy(CatalogueEntry entry)
        {
            m_entry = entry;
            Desc = new GH_InstanceDescription(entry.Name, entry.NickName, entry.Description, entry.Category, entry.SubCategory);
        }

        public Guid Guid { get; } = Guid.NewGuid();
        public IGH_InstanceDescription Desc { get; }
        public Bitmap Icon => null;
        public IGH_DocumentObject CreateInstance() => new CatalogueComponent(m_entry);
    }

    public static class Host
    {
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("用法: mono GrasshopperHost.exe <插件.gha> <catalogue.json>");
                return;
            }
            Application.Run(Setup(args[0], args[1]));
        }

        // 测试入口：做完 Application.Run 之前的全部步骤；ghaPath 为 null 时不加载插件
        public static GH_DocumentEditor Setup(string ghaPath, string cataloguePath)
        {
            var entries = LoadCatalogue(cataloguePath);
            if (ghaPath != null) LoadPlugin(ghaPath);
            return OpenEditor(entries);
        }

        // 读目录，填 Instances.ComponentServer.ObjectProxies
        public static List<CatalogueEntry> LoadCatalogue(string cataloguePath)
        {
            var entries = JsonConvert.DeserializeObject<List<CatalogueEntry>>(File.ReadAllText(cataloguePath));
            Instances.ComponentServer.ObjectProxies.Clear();
            // Components come only from the catalogue; the loaded plugin's own component classes
            // are never added to ObjectProxies, unlike Grasshopper, which lists the components
            // found in a .gha.
            Instances.ComponentServer.ObjectProxies.AddRange(entries.Select(e => new CatalogueProxy(e)));
            return entries;
        }

        // 加载插件，创建每个 GH_AssemblyPriority 子类并调用 PriorityLoad
        public static List<GH_AssemblyPriority> LoadPlugin(string ghaPath)
        {
            var loaded = new List<GH_AssemblyPriority>();
            foreach (var type in Assembly.LoadFrom(ghaPath).GetTypes().Where(t => t.IsSubclassOf(typeof(GH_AssemblyPriority)) && !t.IsAbstract))
            {
                try
                {
                    var priority = (GH_AssemblyPriority)Activator.CreateInstance(type);
                    // The returned instruction is only printed, and the instance is kept either
                    // way; Grasshopper stops loading the assembly when PriorityLoad returns Abort.
                    Console.WriteLine($"{type.FullName}.PriorityLoad: {priority.PriorityLoad()}");
                    loaded.Add(priority);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{type.FullName} 加载失败: {ex}");
                }
            }
            return loaded;
        }

        // 建编辑器：类别→标签页，子类别→面板，组件→按钮；放置的组件进文档；发出 CanvasCreated 与 DocumentAdded
        public static GH_DocumentEditor OpenEditor(List<CatalogueEntry> entries)
        {
            var editor = new GH_DocumentEditor();
            var ribbon = (GH_Ribbon)editor.Controls[0];
            foreach (var category in Instances.ComponentServer.ObjectProxies.GroupBy(p => p.Desc.Category))
            {
                var tab = new GH_RibbonTab(category.Key);
                foreach (var sub in category.GroupBy(p => p.Desc.SubCategory))
                {
                    var panel = new GH_RibbonPanel(sub.Key);
                    panel.AllItems.AddRange(sub.Select(p => new GH_RibbonItem(p)));
                    tab.Panels.Add(panel);
                }
                ribbon.Tabs.Add(tab);
            }

            var document = new GH_Document();
            foreach (var entry in entries.Where(e => e.OnCanvas))
            {
                var component = new CatalogueComponent(entry);
                component.CreateAttributes();
                component.Attributes.Pivot = new PointF(entry.X, entry.Y);
                document.AddObject(component, false);
            }
            Instances.ActiveCanvas.Document = document;
            var handle = editor.Handle; // 插件会对编辑器 BeginInvoke，句柄须先建好
            Instances.RaiseCanvasCreated(Instances.ActiveCanvas); // 与 Grasshopper 相同：先有画布，再添文档
            Instances.DocumentServer.AddDocument(document);
            return editor;
        }
    }
}
