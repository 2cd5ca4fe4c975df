// 替身：Grasshopper.Instances（宿主的全局对象）、Grasshopper.Plugin 与 RhinoCommon 的 Rhino.RhinoApp 的最小替身
using System;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public delegate void CanvasCreatedEventHandler(GH_Canvas canvas);

    public static class Instances
    {
        public static GH_DocumentEditor DocumentEditor { get; set; }
        public static GH_Canvas ActiveCanvas { get; set; }
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();

        /// <summary>
        /// Only RaiseCanvasCreated fires this; Grasshopper fires it itself when creating a canvas.
        /// </summary>
        public static event CanvasCreatedEventHandler CanvasCreated;

        // 宿主建好画布后调用
        public static void RaiseCanvasCreated(GH_Canvas canvas) => CanvasCreated?.Invoke(canvas);
    }
}

namespace Grasshopper.Plugin
{
    public class GH_RhinoScriptInterface { }
}

namespace Rhino
{
    public static class RhinoApp
    {
        // Rhino 命令行在这里就是控制台
        public static void WriteLine(string message) => Console.WriteLine(message);
    }
}

namespace Rhino.UI { internal static class 占位 { } }
