/*
 * Tests the SetCETS console program by running its entry point in-process and comparing printed
 * lines, and by reading back the registry values it writes under the current user. Tests that
 * check stored data first delete the key so earlier runs leave no trace.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

namespace CETS_Credentials_Tool
{
    public class ProgramTests
    {
        const string KeyPath = @"Software\DradeRo\Cets";

        /// <summary>
        /// Temporarily redirects standard output, invokes the program's entry point with the given
        /// arguments, and restores the console even if the call throws.
        /// </summary>
        static string[] Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try { Assembly.Load("SetCETS").EntryPoint.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(console); }
            // Trailing newlines are trimmed first, so the result holds only printed lines with no
            // empty last entry.
            return output.ToString().TrimEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            Assert.Equal(new[] { "Sets encrypted credentials for CETS", "", "USAGE: SetCETS AgencyID TerminalID", "e.g SetCETS 520000 T12345" }, Run());
        }

        [Fact]
        public void ValidArgumentsStoreCredentials()
        {
            // Passing false lets the delete succeed when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
            Assert.Equal(new[] { "OK: CETS credentials set for 520000.T12345" }, Run("520000", "t12345"));

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                Assert.Equal("520000.T12345", key.GetValue("LogonUser"));
                // The stored password is recovered by inverting every byte and then gunzipping,
                // which yields the upper-cased TerminalID.
                byte[] data = ((byte[])key.GetValue("LogonPassword")).Select(b => (byte)(b ^ 255)).ToArray();
                using (StreamReader reader = new StreamReader(new GZipStream(new MemoryStream(data), CompressionMode.Decompress)))
                    Assert.Equal("T12345", reader.ReadToEnd());
            }
        }

        [Fact]
        public void MistakesPrintErrorsAndWriteNothing()
        {
            Assert.Equal(new[] { "ERROR: Please check number of arguments!" }, Run("520000"));

            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
            // One bad call reports each failed check in order, and the assertion below confirms no
            // key was created.
            Assert.Equal(new[] { "ERROR: Please check length of TerminalID", "ERROR: Please check length of AgencyID", "ERROR: Please check format of AgencyID" }, Run("52x00", "T1234"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(KeyPath));
        }

        [Fact]
        public void UnwritableRegistryPrintsError()
        {
            // The child process gets a HOME that is a file rather than a directory, which this
            // test expects to make the registry write fail.
            string home = Path.GetTempFileName();
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Assembly.Load("SetCETS").Location + "\" 520000 T12345") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["HOME"] = home;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.StartsWith("ERROR: Unable to set CETS credentials (", output);
            }
            File.Delete(home);
        }
    }
}
