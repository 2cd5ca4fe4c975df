/*
 * Decrypts an AES-encrypted assembly stored beside the plugin DLL, using a key read from a sibling
 * file, and loads it from bytes once under a lock. Callers then reach its types by name through
 * reflection. Every public entry point runs Initialize first, so callers need no particular call
 * order. Method calls pick the first public method whose name and argument count match. Instance
 * methods run on one cached target per type. Exceptions thrown inside invoked code surface with
 * their own type instead of wrapped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GHChinese
{
    /// <summary>
    /// 加密核心模块加载器：解密插件目录下的 core_module.encrypted（AES-256-CBC，全零IV，密钥为 core_key.dat 的32字节），
    /// 从字节加载 GHChinese.Core，并按类型名与方法名调用核心
    /// </summary>
    public class CoreEncryptor
    {
        private static readonly string CORE_MODULE_FILE = "core_module.encrypted";
        private static readonly string CORE_KEY_FILE = "core_key.dat";
        private static readonly object _lock = new object();
        /// <summary>
        /// Lazily filled by GetTarget and shared by Invoke and CreateCoreInstance. It is guarded by
        /// locking on the dictionary itself, not on _lock.
        /// </summary>
        private static readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();
        /// <summary>
        /// Null until Initialize succeeds; that null check is what makes repeated Initialize calls
        /// return at once.
        /// </summary>
        private static Assembly _coreAssembly;

        public static CoreEncryptor Instance { get; } = new CoreEncryptor();

        /// <summary>
        /// A static constructor runs before any static member is used, so the resolve handler is
        /// registered before Initialize can load the core.
        /// </summary>
        static CoreEncryptor()
        {
            // GHChinese.Core 与插件自身等程序集名称，解析到已加载的程序集
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
                AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == new AssemblyName(e.Name).Name);
        }

        /// <summary>
        /// 加载加密核心模块，失败时返回 false
        /// </summary>
        public bool LoadEncryptedCoreAssembly()
        {
            try
            {
                // Initialize throws on a missing file, an unusable key, bad padding or a payload
                // that is not an assembly; this wrapper turns each of those into a logged false.
                Initialize();
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("加载核心模块失败", ex);
                return false;
            }
        }

        /// <summary>
        /// 调用核心方法；返回 Task 时等待完成并返回其结果
        /// </summary>
        public object InvokeMethod(string typeName, string methodName, params object[] args)
        {
            object result = Invoke(typeName, methodName, args, out MethodInfo method);
            // Only task results are awaited; void methods and plain return values pass straight
            // through. GetResult rethrows a faulted task's own exception.
            if (result is Task task)
            {
                task.GetAwaiter().GetResult();
                // For Task<T> the value is read through the declared return type's Result
                // property, so a method returning Task<int> that finished with 5 gives a boxed 5;
                // a plain Task gives null.
                return method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
            }
            return result;
        }

        public object GetPropertyValue(object obj, string propertyName)
        {
            // A null object and a missing public property both give null, the same as a property
            // whose value is null.
            return obj?.GetType().GetProperty(propertyName)?.GetValue(obj);
        }

        /// <summary>
        /// 调用核心方法，原样返回方法的返回值（Task 不等待）
        /// </summary>
        public static T InvokeCoreMethod<T>(string typeName, string methodName, params object[] args)
        {
            // The result is cast directly, so a Task comes back unawaited and a mismatched T
            // throws InvalidCastException.
            return (T)Invoke(typeName, methodName, args, out _);
        }

        /// <summary>
        /// 获取核心类型的实例（有静态 Instance 的用它，其余每个类型缓存一个实例）
        /// </summary>
        public static object CreateCoreInstance(string typeName)
        {
            Initialize();
            // GetType with throwOnError true throws TypeLoadException for an unknown name instead
            // of returning null.
            return Unwrap(() => GetTarget(_coreAssembly.GetType(typeName, true)));
        }

        /// <summary>
        /// 解密并加载核心模块（已加载时直接返回），失败时抛出异常
        /// </summary>
        public static void Initialize()
        {
            lock (_lock)
            {
                // Checked inside the lock, so threads racing on first use decrypt only once; a
                // failed attempt leaves the field null and a later call tries again.
                if (_coreAssembly != null) return;
                string pluginDir = Path.GetDirectoryName(typeof(CoreEncryptor).Assembly.Location);
                byte[] data = File.ReadAllBytes(Path.Combine(pluginDir, CORE_MODULE_FILE));
                using (Aes aes = Aes.Create())
                {
                    // The key file's raw bytes become the key; any length other than 16, 24 or 32
                    // bytes makes the setter throw.
                    aes.Key = File.ReadAllBytes(Path.Combine(pluginDir, CORE_KEY_FILE));
                    // In CBC mode the first block decrypts correctly only with the IV used to
                    // encrypt, here sixteen zero bytes.
                    aes.IV = new byte[16];
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        // The whole file is decrypted in one call, and the default PKCS7 padding
                        // is removed; a wrong key usually shows up here as a padding error. A
                        // byte-loaded assembly has no file location, which is why the resolve
                        // handler is needed.
                        _coreAssembly = Assembly.Load(decryptor.TransformFinalBlock(data, 0, data.Length));
                    }
                }
            }
        }

        private static object Invoke(string typeName, string methodName, object[] args, out MethodInfo method)
        {
            Initialize();
            // A null params array is treated as empty, so only parameterless methods match.
            args = args ?? new object[0];
            Type type = _coreAssembly.GetType(typeName, true);
            // Overloads are told apart by parameter count alone, and inherited public methods are
            // included. Among methods with the same count, the first one GetMethods lists wins,
            // whatever the argument types.
            MethodInfo found = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == args.Length);
            method = found ?? throw new MissingMethodException(typeName, methodName);
            // Static methods get a null target; instance methods get the per-type cached target,
            // created on first use.
            return Unwrap(() => found.Invoke(found.IsStatic ? null : GetTarget(type), args));
        }

        private static object GetTarget(Type type)
        {
            lock (_instances)
            {
                if (!_instances.TryGetValue(type, out object target))
                {
                    PropertyInfo instanceProperty = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                    // A public static Instance property is preferred. Otherwise Activator is
                    // called with nonPublic true, so a private parameterless constructor is
                    // accepted. Whatever comes back, even null, is cached.
                    target = instanceProperty != null ? instanceProperty.GetValue(null) : Activator.CreateInstance(type, true);
                    _instances[type] = target;
                }
                return target;
            }
        }

        // 反射调用抛出的 TargetInvocationException 还原为内部异常
        private static object Unwrap(Func<object> call)
        {
            try
            {
                return call();
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Capture().Throw() rethrows the inner exception with its original stack trace;
                // the throw after it never runs but ends the catch block in a throw.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
