// 替身：Grasshopper.Kernel（文档、组件、参数、组件服务器、插件加载）的最小替身，只含本项目代码调用的成员，不做解算
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Grasshopper.Kernel
{
    public enum GH_LoadingInstruction { Proceed, Abort }

    // 插件入口：宿主在加载 .gha 时创建每个子类并调用 PriorityLoad
    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
    }

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        bool Selected { get; set; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription
    {
        Guid InstanceGuid { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        void ExpireSolution(bool recompute);
    }

    public interface IGH_Param : IGH_ActiveObject { }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    // 组件库中的一项：画板功能区与搜索窗口从这里读名称并创建实例
    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        IGH_InstanceDescription Desc { get; }
        Bitmap Icon { get; }
        IGH_DocumentObject CreateInstance();
    }

    public class GH_InstanceDescription : IGH_InstanceDescription
    {
        public GH_InstanceDescription(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }

        private string name, description;
        public string Name { [MethodImpl(MethodImplOptions.NoInlining)] get => name; set => name = value; }
        public string NickName { get; set; }
        public string Description { [MethodImpl(MethodImplOptions.NoInlining)] get => description; set => description = value; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
    }

    public class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        public PointF Pivot { get; set; }
        public bool Selected { get; set; }
    }

    public abstract class GH_DocumentObject : GH_InstanceDescription, IGH_ActiveObject
    {
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public Guid InstanceGuid { get; } = Guid.NewGuid();
        public IGH_Attributes Attributes { get; set; }
        /// <summary>
        /// Attributes made here hold only a pivot and a selection flag and have no owner, unlike
        /// Grasshopper, where a component gets GH_ComponentAttributes tied to itself that also lay
        /// it out and draw it.
        /// </summary>
        public virtual void CreateAttributes() => Attributes = new GH_Attributes<IGH_DocumentObject>();

        // 没有解算器：失效只让画布重绘
        public virtual void ExpireSolution(bool recompute) => Instances.ActiveCanvas?.Invalidate();
    }

    public abstract class GH_Component : GH_DocumentObject, IGH_Component
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        /// <summary>
        /// Input and Output start empty here and are filled only by callers, unlike Grasshopper,
        /// where a component's constructor fills them through its RegisterInputParams and
        /// RegisterOutputParams overrides and SolveInstance computes the outputs.
        /// </summary>
        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
    }

    public class GH_ComponentParamServer : IEnumerable<IGH_Param>
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
        public IEnumerator<IGH_Param> GetEnumerator() => Input.Concat(Output).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GH_Document
    {
        public List<IGH_DocumentObject> Objects { get; } = new List<IGH_DocumentObject>();

        public bool AddObject(IGH_DocumentObject obj, bool update, int index = int.MaxValue)
        {
            if (obj == null || Objects.Contains(obj)) return false;
            Objects.Insert(Math.Min(index, Objects.Count), obj);
            return true;
        }

        public void DeselectAll()
        {
            foreach (var obj in Objects)
                if (obj.Attributes != null) obj.Attributes.Selected = false;
        }

        // 没有解算器：新解算只让显示本文档的画布重绘
        public void NewSolution(bool expireAllObjects)
        {
            if (Instances.ActiveCanvas?.Document == this) Instances.ActiveCanvas.Invalidate();
        }
    }

    public delegate void DocumentAddedEventHandler(GH_DocumentServer sender, GH_Document doc);

    public class GH_DocumentServer : IEnumerable<GH_Document>
    {
        private readonly List<GH_Document> m_docs = new List<GH_Document>();
        public event DocumentAddedEventHandler DocumentAdded;

        public void AddDocument(GH_Document doc)
        {
            m_docs.Add(doc);
            DocumentAdded?.Invoke(this, doc);
        }

        public IEnumerator<GH_Document> GetEnumerator() => m_docs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GH_ComponentServer
    {
        public List<IGH_ObjectProxy> ObjectProxies { get; } = new List<IGH_ObjectProxy>();
    }
}

// 以下命名空间在真 Grasshopper 中有内容，本项目只 using 它们
namespace Grasshopper.Kernel.Attributes { internal static class 占位 { } }
namespace Grasshopper.Kernel.Components { internal static class 占位 { } }
namespace Grasshopper.Kernel.Special { internal static class 占位 { } }
namespace Grasshopper.Kernel.Types { internal static class 占位 { } }

namespace Grasshopper.Kernel.Parameters
{
    // 通用参数：宿主用它构造组件的输入输出
    public class Param_GenericObject : GH_DocumentObject, IGH_Param
    {
        public Param_GenericObject() : base("Generic Data", "Generic", "Contains a collection of generic data", "Params", "Primitive") { }

        // 与 Grasshopper 相同：只读的数据类型名
        public string TypeName => "Generic Data";
    }
}
