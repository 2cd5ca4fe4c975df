/*
 * Checks that an encrypted module file and its key file exist, decrypts the module with AES, and
 * reports the outcome on the console. Main reads both files whole and hands them to
 * DecryptContent. DecryptContent returns the UTF-8 text, or null on any error. Main then looks for
 * two class names in that text and prints a short preview. Errors end as console messages instead
 * of escaping Main.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GHChinese
{
    public class TestDecryption
    {
        /// <summary>
        /// These are relative paths, so both files are looked up in the current working directory.
        /// </summary>
        private static readonly string CORE_MODULE_FILE = "core_module.encrypted";
        private static readonly string CORE_KEY_FILE = "core_key.dat";
        
        public static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("Testing core module decryption...");
                Console.WriteLine();
                
                // 检查文件是否存在
                if (!File.Exists(CORE_MODULE_FILE))
                {
                    Console.WriteLine($"✗ {CORE_MODULE_FILE} not found");
                    return;
                }
                
                // Both checks return early, so decryption runs only when both files are present.
                if (!File.Exists(CORE_KEY_FILE))
                {
                    Console.WriteLine($"✗ {CORE_KEY_FILE} not found");
                    return;
                }
                
                Console.WriteLine("✓ All required files found");
                
                // 读取加密数据和密钥
                byte[] encryptedData = File.ReadAllBytes(CORE_MODULE_FILE);
                byte[] key = File.ReadAllBytes(CORE_KEY_FILE);
                
                Console.WriteLine($"Encrypted data size: {encryptedData.Length} bytes");
                Console.WriteLine($"Key size: {key.Length} bytes");
                
                // 尝试解密
                string decryptedContent = DecryptContent(encryptedData, key);
                
                // A null from DecryptContent and an empty plaintext both take the failure branch.
                if (!string.IsNullOrEmpty(decryptedContent))
                {
                    Console.WriteLine("✓ Decryption successful!");
                    Console.WriteLine($"Decrypted content length: {decryptedContent.Length} characters");
                    
                    // 检查解密后的内容是否包含核心类
                    if (decryptedContent.Contains("CoreDictionaryManager") && decryptedContent.Contains("CoreUserAuthService"))
                    {
                        Console.WriteLine("✓ Core classes found in decrypted content");
                    }
                    else
                    {
                        Console.WriteLine("✗ Core classes not found in decrypted content");
                    }
                    
                    // 显示前100个字符作为预览
                    string preview = decryptedContent.Length > 100 ? decryptedContent.Substring(0, 100) + "..." : decryptedContent;
                    Console.WriteLine($"Content preview: {preview}");
                }
                else
                {
                    Console.WriteLine("✗ Decryption failed - empty result");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ Decryption test failed: {ex.Message}");
            }
        }
        
        private static string DecryptContent(byte[] encryptedData, byte[] key)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    // Assigning Key resets KeySize to the key's own length, so a 16- or 24-byte
                    // key also works. Any other length throws here, and the catch below turns that
                    // into null.
                    aes.Key = key;
                    // The IV must match the one used for encryption, and 16 bytes is the AES block
                    // size.
                    aes.IV = new byte[16]; // 零初始化向量
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    
                    using (var decryptor = aes.CreateDecryptor())
                    using (var msDecrypt = new MemoryStream(encryptedData))
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    using (var srDecrypt = new StreamReader(csDecrypt, Encoding.UTF8))
                    {
                        // ReadToEnd pulls all the ciphertext through the decryptor. The final
                        // block's padding is checked and stripped at the end of the stream, so a
                        // wrong key typically fails here.
                        return srDecrypt.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Decryption error: {ex.Message}");
                // Callers only see null, so the error's message is printed here.
                return null;
            }
        }
    }
}
