using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CoreEncryptTool
{
    /// <summary>
    /// Joins every .cs file in &lt;base&gt;/Core into one text and encrypts it. The result is
    /// written to ./output and copied into the base directory.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("GHChinese 核心加密工具");
                Console.WriteLine("=====================");
                
                // 获取当前目录
                string currentDir = Directory.GetCurrentDirectory();
                Console.WriteLine("当前目录: " + currentDir);
                
                // 源代码目录
                string baseDir = args.Length > 0 ? args[0] : "F:\\CursorAPP\\GH汉化\\GHChinese";
                string coreDir = Path.Combine(baseDir, "Core");
                Console.WriteLine("项目根目录: " + baseDir);
                Console.WriteLine("核心代码目录: " + coreDir);
                
                if (!Directory.Exists(coreDir))
                {
                    Console.WriteLine("错误: 找不到核心代码目录");
                    return;
                }
                
                // 输出目录
                string outputDir = Path.Combine(currentDir, "output");
                if (!Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }
                
                // 构建源代码包
                StringBuilder sourceCode = new StringBuilder();
                // Only the top level of Core is read, not subfolders. Directory.GetFiles does not
                // promise any order, so the joined text may be in a different file order on
                // another machine.
                string[] coreFiles = Directory.GetFiles(coreDir, "*.cs");
                Console.WriteLine("找到 {0} 个核心代码文件", coreFiles.Length);
                
                foreach (string file in coreFiles)
                {
                    string fileName = Path.GetFileName(file);
                    Console.WriteLine("读取文件: " + fileName);
                    
                    string code = File.ReadAllText(file);
                    // Each file is preceded by a marker line with its name and followed by a blank
                    // line, so the decrypted text still shows file boundaries.
                    sourceCode.AppendLine($"// ===== 文件: {fileName} =====");
                    sourceCode.AppendLine(code);
                    sourceCode.AppendLine();
                }
                
                // 加密源代码
                Console.WriteLine("开始加密代码...");
                byte[] encrypted = EncryptData(Encoding.UTF8.GetBytes(sourceCode.ToString()));
                
                // 保存加密文件到输出目录
                string outputPath = Path.Combine(outputDir, "GHChinese.Core.encrypted");
                File.WriteAllBytes(outputPath, encrypted);
                Console.WriteLine("已保存加密文件到: " + outputPath);
                
                // 复制到项目根目录
                string rootPath = Path.Combine(baseDir, "GHChinese.Core.encrypted");
                // Overwrites any existing file of that name in the base directory.
                File.Copy(outputPath, rootPath, true);
                Console.WriteLine("已复制加密文件到: " + rootPath);
                
                // 创建解密测试文件
                string testDecryptPath = Path.Combine(outputDir, "test_decrypted.txt");
                // Decrypts the bytes just produced so the result can be checked by eye. If this
                // step throws, both encrypted files have already been written.
                File.WriteAllText(testDecryptPath, Encoding.UTF8.GetString(DecryptData(encrypted)));
                Console.WriteLine("已创建解密测试文件: " + testDecryptPath);
                
                Console.WriteLine("加密完成!");
            }
            catch (Exception ex)
            {
                Console.WriteLine("错误: " + ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
            
            Console.WriteLine("\n按任意键退出...");
            if (args.Length == 0) Console.ReadKey(); // 给出目录参数时(脚本/测试)不等待按键
        }
        
        /// <summary>
        /// Output layout: 6-byte ASCII marker, 1 version byte, 4-byte plaintext length in
        /// BitConverter byte order, then the AES ciphertext. DecryptData reads the same fields in
        /// the same order, so both must change together.
        /// </summary>
        static byte[] EncryptData(byte[] data)
        {
            // 默认密钥
            string key = "YOUR_AES256_KEY_HERE";
            
            using (Aes aes = Aes.Create())
            {
                // 确保密钥长度为32字节(AES-256)
                aes.Key = Encoding.UTF8.GetBytes(key.PadRight(32).Substring(0, 32));
                aes.IV = new byte[16]; // 使用全零IV
                
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                using (MemoryStream ms = new MemoryStream())
                {
                    // 写入文件头标识
                    byte[] magic = Encoding.ASCII.GetBytes("GHCNCR");
                    ms.Write(magic, 0, magic.Length);
                    
                    // 写入版本号
                    byte version = 1;
                    ms.WriteByte(version);
                    
                    // 写入原始数据长度
                    byte[] lengthBytes = BitConverter.GetBytes(data.Length);
                    ms.Write(lengthBytes, 0, lengthBytes.Length);
                    
                    // 写入加密数据
                    using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the CryptoStream writes the final padded block into ms. That
                        // is why ToArray comes after the using block; ToArray still works on the
                        // closed MemoryStream.
                        cs.Write(data, 0, data.Length);
                    }
                    
                    return ms.ToArray();
                }
            }
        }
        
        /// <summary>
        /// Reverse of EncryptData. Throws if the marker does not match or the version is anything
        /// other than 1.
        /// </summary>
        static byte[] DecryptData(byte[] encryptedData)
        {
            // 默认密钥
            string key = "YOUR_AES256_KEY_HERE";
            
            using (Aes aes = Aes.Create())
            {
                // 确保密钥长度为32字节(AES-256)
                aes.Key = Encoding.UTF8.GetBytes(key.PadRight(32).Substring(0, 32));
                aes.IV = new byte[16]; // 使用全零IV
                
                using (MemoryStream ms = new MemoryStream(encryptedData))
                {
                    // 读取并验证标识
                    byte[] magic = new byte[6];
                    ms.Read(magic, 0, magic.Length);
                    string magicStr = Encoding.ASCII.GetString(magic);
                    
                    if (magicStr != "GHCNCR")
                    {
                        throw new Exception("无效的文件格式标识: " + magicStr);
                    }
                    
                    // 读取版本号
                    byte version = (byte)ms.ReadByte();
                    if (version != 1)
                    {
                        throw new Exception(string.Format("不支持的版本号: {0}", version));
                    }
                    
                    // 读取原始数据长度
                    byte[] lengthBytes = new byte[4];
                    ms.Read(lengthBytes, 0, lengthBytes.Length);
                    // The stored plaintext length sizes the output buffer, so padding bytes are
                    // never returned.
                    int originalLength = BitConverter.ToInt32(lengthBytes, 0);
                    
                    // 读取加密数据部分
                    byte[] encryptedContent = new byte[ms.Length - ms.Position];
                    ms.Read(encryptedContent, 0, encryptedContent.Length);
                    
                    // 解密
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    using (MemoryStream encryptedContentStream = new MemoryStream(encryptedContent))
                    using (CryptoStream cs = new CryptoStream(encryptedContentStream, decryptor, CryptoStreamMode.Read))
                    {
                        byte[] decryptedData = new byte[originalLength];
                        cs.Read(decryptedData, 0, decryptedData.Length);
                        return decryptedData;
                    }
                }
            }
        }
    }
} 
