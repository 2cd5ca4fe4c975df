/*
 * Derives a per-machine identifier string and keeps it stable across runs by caching it in the
 * registry. GetMachineCode first looks for a stored value under SOFTWARE\MachineCodeInfo, checking
 * HKLM and then HKCU. Only when none is found does it query WMI for the CPU, baseboard and first
 * disk identifiers, hash their concatenation with MD5 into 32 uppercase hex characters, and store
 * that code with the machine name. An exception that escapes this path switches to a fallback hash
 * of machine name, user name and OS version, built with the same hex conversion so every code has
 * the same format.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Management;

namespace GHChinese
{
    /// <summary>
    /// 机器码生成器
    /// </summary>
    public static class MachineCodeGenerator
    {
        /// <summary>
        /// 获取机器码
        /// 优先级：1. 注册表 → 2. 生成并写入注册表 → 3. 默认机器码
        /// </summary>
        public static string GetMachineCode()
        {
            // Once a code has been written, later calls return the stored value, so the code does
            // not change if the hardware later changes; an empty stored string counts as absent
            // and triggers regeneration.
            try
            {
                // 1. 优先尝试从注册表读取
                string registryCode = ReadMachineCodeFromRegistry();

                if (!string.IsNullOrEmpty(registryCode))
                {
                    return registryCode;
                }

                // 2. 生成新机器码并写入注册表
                string code = GenerateMachineCode();
                // The device info stored beside the code is only the machine name; it is written
                // here but never read back by this class.
                string deviceInfo = GetDeviceInfo();
                WriteMachineCodeToRegistry(code, deviceInfo);
                return code;
            }
            catch (Exception)
            {
                // Reached only for exceptions the helpers do not catch themselves; the fallback
                // code is not written to the registry, so the next call tries the full path again.
                return GetFallbackMachineCode();
            }
        }

        /// <summary>
        /// 生成机器码（MD5(CPU ID + 主板 ID + 硬盘 ID)）
        /// </summary>
        public static string GenerateMachineCode()
        {
            string cpuId = GetCpuId();
            string boardId = GetMotherboardId();
            string diskId = GetDiskId();

            // The three parts are joined with no separator before hashing, so the hash depends on
            // the exact strings, e.g. an empty disk serial ("") and a failed query ("UnknownDisk")
            // give different codes.
            return ConvertToHexString(cpuId + boardId + diskId);
        }

        /// <summary>
        /// 获取 CPU ID
        /// </summary>
        private static string GetCpuId()
        {
            // Stays empty when the query returns no rows; a null ProcessorId makes ToString throw,
            // which lands in the catch and yields "UnknownCPU".
            string cpuId = "";
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        cpuId = obj["ProcessorId"].ToString().Trim();
                        // Only the first processor returned is used, so a machine with several
                        // processors hashes a single ID.
                        break;
                    }
                }
            }
            catch
            {
                cpuId = "UnknownCPU";
            }
            return cpuId;
        }

        /// <summary>
        /// 获取主板 ID
        /// </summary>
        private static string GetMotherboardId()
        {
            string boardId = "";
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        boardId = obj["SerialNumber"].ToString().Trim();
                        break;
                    }
                }
            }
            catch
            {
                boardId = "UnknownBoard";
            }
            return boardId;
        }

        /// <summary>
        /// 获取硬盘 ID
        /// </summary>
        private static string GetDiskId()
        {
            string diskId = "";
            try
            {
                // Index=0 restricts the query to the disk drive with index 0, so adding further
                // disks does not change the result.
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        diskId = obj["SerialNumber"].ToString().Trim();
                        break;
                    }
                }
            }
            catch
            {
                diskId = "UnknownDisk";
            }
            return diskId;
        }

        /// <summary>
        /// 转换为十六进制 MD5 哈希值
        /// </summary>
        private static string ConvertToHexString(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                // The UTF-8 bytes are hashed into 16 bytes, which the loop below turns into 32
                // characters.
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // "X2" pads each byte to two uppercase hex digits, e.g. 10 becomes "0A" and
                    // 255 becomes "FF", keeping the length fixed at 32.
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// 获取设备信息
        /// </summary>
        public static string GetDeviceInfo()
        {
            try
            {
                return Environment.MachineName;
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// 从注册表读取机器码
        /// 优先尝试 HKEY_LOCAL_MACHINE，如果失败则尝试 HKEY_CURRENT_USER
        /// </summary>
        private static string ReadMachineCodeFromRegistry()
        {
            try
            {
                // 优先尝试 HKEY_LOCAL_MACHINE（需要管理员权限）
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MachineCodeInfo");
                if (key != null)
                {
                    // The "as string" cast yields null for a value stored with a non-string type,
                    // which is then treated like a missing value.
                    var machineCode = key.GetValue("MachineCode") as string;
                    key.Close();
                    if (!string.IsNullOrEmpty(machineCode))
                        return machineCode;
                }

                // 尝试 HKEY_CURRENT_USER（无需管理员权限）
                key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\MachineCodeInfo");
                if (key != null)
                {
                    var machineCode = key.GetValue("MachineCode") as string;
                    key.Close();
                    if (!string.IsNullOrEmpty(machineCode))
                        return machineCode;
                }
            }
            catch (Exception)
            {
            }
            // Null tells GetMachineCode to generate and store a new code.
            return null;
        }

        /// <summary>
        /// 将机器码写入注册表
        /// 优先尝试 HKEY_LOCAL_MACHINE，如果失败则尝试 HKEY_CURRENT_USER
        /// </summary>
        private static void WriteMachineCodeToRegistry(string machineCode, string deviceInfo)
        {
            try
            {
                // 优先尝试 HKEY_LOCAL_MACHINE（需要管理员权限）
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\MachineCodeInfo");
                if (key != null)
                {
                    key.SetValue("MachineCode", machineCode);
                    key.SetValue("device_info", deviceInfo);
                    key.Close();
                }
            }
            catch
            {
                // HKEY_LOCAL_MACHINE 失败，尝试 HKEY_CURRENT_USER（无需管理员权限）
                try
                {
                    // The HKCU attempt runs only when the HKLM write threw; failures here are
                    // swallowed, leaving nothing stored, so the next call regenerates the same
                    // hardware-derived code.
                    Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\MachineCodeInfo");
                    if (key != null)
                    {
                        key.SetValue("MachineCode", machineCode);
                        key.SetValue("device_info", deviceInfo);
                        key.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 获取备用机器码（使用系统信息生成）
        /// </summary>
        private static string GetFallbackMachineCode()
        {
            try
            {
                string machineName = Environment.MachineName;
                string userName = Environment.UserName;
                string osVersion = Environment.OSVersion.ToString();

                string combined = $"{machineName}|{userName}|{osVersion}";
                return ConvertToHexString(combined);
            }
            catch (Exception)
            {
                // A random GUID gives a different code on every call, so this last resort is not
                // stable across runs.
                return ConvertToHexString(Guid.NewGuid().ToString());
            }
        }
    }
}
