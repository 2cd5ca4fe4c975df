/*
 * Runs the entry points of the two companion programs in-process and checks what they write to
 * disk and to the console. RunIn swaps the current directory and Console.Out around each call, so
 * relative paths inside the programs resolve to the test folder and their output can be checked.
 * NewTempDir gives each test a fixed, emptied folder under the temp path. The decryption tests
 * build their own input, supply none, or use the files the build copies next to the test assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace GHChinese.Tests
{
    // 三个附带程序的工作：CoreEncryptTool 加密核心源码目录，TestDecryption 解密核心模块
    public class ProgramsTests
    {
        // 在 dir 中运行程序入口，返回其控制台输出
        private static string RunIn(string dir, Action main)
        {
            // Both are saved before being changed, so the finally block restores them even when
            // main throws.
            string oldDir = Directory.GetCurrentDirectory();
            TextWriter oldOut = Console.Out;
            var output = new StringWriter();
            try
            {
                Directory.SetCurrentDirectory(dir);
                Console.SetOut(output);
                main();
            }
            finally
            {
                Console.SetOut(oldOut);
                Directory.SetCurrentDirectory(oldDir);
            }
            // Read after restoring; if main throws, the exception propagates and no output is
            // returned.
            return output.ToString();
        }

        // 每个测试一个固定的空临时目录（上次运行留下的先删除）
        private static string NewTempDir(string name)
        {
            // A fixed name per test means reruns reuse the same folder. The recursive delete
            // clears whatever the previous run left behind.
            string dir = Path.Combine(Path.GetTempPath(), "ghcn_programs_tests", name);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void CoreEncryptTool_EncryptsCoreFolder_CheckCopyMatchesSources()
        {
            string work = NewTempDir("encrypt");
            string baseDir = Path.Combine(work, "base");
            Directory.CreateDirectory(Path.Combine(baseDir, "Core"));
            // One source holds non-ASCII text, so the check copy must keep the characters exactly.
            File.WriteAllText(Path.Combine(baseDir, "Core", "A.cs"), "namespace GHChinese.Core { class A { } } // 中文注释");
            File.WriteAllText(Path.Combine(baseDir, "Core", "B.cs"), "namespace GHChinese.Core { class B { } }");

            // Program 为 internal，经反射调用其 Main
            MethodInfo main = Assembly.Load("CoreEncryptTool").GetType("CoreEncryptTool.Program")
                .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            // The base directory is passed as the only argument. The working folder is work, so
            // the output folder is expected under work.
            string log = RunIn(work, () => main.Invoke(null, new object[] { new[] { baseDir } }));

            Assert.Contains("加密完成!", log);
            byte[] encrypted = File.ReadAllBytes(Path.Combine(work, "output", "GHChinese.Core.encrypted"));
            // The encrypted file must begin with this six-byte ASCII header.
            Assert.Equal("GHCNCR", Encoding.ASCII.GetString(encrypted, 0, 6));
            // The plaintext must not survive anywhere in the encrypted bytes.
            Assert.DoesNotContain("class A", Encoding.UTF8.GetString(encrypted));
            string check = File.ReadAllText(Path.Combine(work, "output", "test_decrypted.txt"));
            // The check file must contain every source, each behind a header line naming the file,
            // then a newline, then its full contents.
            foreach (string file in Directory.GetFiles(Path.Combine(baseDir, "Core")))
                Assert.Contains($"// ===== 文件: {Path.GetFileName(file)} =====" + Environment.NewLine + File.ReadAllText(file), check);
        }

        [Fact]
        public void TestDecryption_DecryptsModuleInDocumentedFormat()
        {
            string dir = NewTempDir("decrypt");
            // The plaintext includes class names so the program's check for core classes in the
            // decrypted content can pass.
            byte[] module = Encoding.UTF8.GetBytes("namespace GHChinese.Core { class CoreDictionaryManager { } class CoreUserAuthService { } }");
            byte[] key = new byte[32];
            // A fresh random key is used each run, so the test cannot pass against a fixed key.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            // AES-256-CBC，PKCS7，全零 IV，无文件头，密钥为 core_key.dat 的 32 个原始字节
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = new byte[16];
                using (var encryptor = aes.CreateEncryptor())
                    File.WriteAllBytes(Path.Combine(dir, "core_module.encrypted"), encryptor.TransformFinalBlock(module, 0, module.Length));
            }
            // Written as raw bytes with nothing around them.
            File.WriteAllBytes(Path.Combine(dir, "core_key.dat"), key);

            // No arguments are given; the program finds both files by name in the current
            // directory.
            string log = RunIn(dir, () => GHChinese.TestDecryption.Main(new string[0]));

            Assert.Contains("✓ All required files found", log);
            Assert.Contains("✓ Decryption successful!", log);
            Assert.Contains("✓ Core classes found in decrypted content", log);
        }

        [Fact]
        public void TestDecryption_SaysWhenFilesAreMissing()
        {
            // The folder is empty, so the program has to report the missing module file.
            string log = RunIn(NewTempDir("missing"), () => GHChinese.TestDecryption.Main(new string[0]));

            Assert.Contains("✗ core_module.encrypted not found", log);
        }

        [Fact]
        public void TestDecryption_DecryptsTheModuleWrittenByTheBuild()
        {
            // 构建把核心加密为 core_module.encrypted 与 core_key.dat，并复制到测试输出目录
            string log = RunIn(AppDomain.CurrentDomain.BaseDirectory, () => GHChinese.TestDecryption.Main(new string[0]));

            Assert.Contains("✓ Decryption successful!", log);
            // The module built for real is a compiled executable, so its preview starts with the
            // executable header, unlike the text module used above.
            Assert.Contains("Content preview: MZ", log);
            Assert.Contains("✓ Core classes found in decrypted content", log);
        }
    }
}
