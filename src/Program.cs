/*
 * Reads an agency and a terminal identifier from the command line, checks them, and writes a logon
 * user name and an encoded password to a per-user registry key. The password is the upper-cased
 * terminal identifier, gzip-compressed as UTF-8 with every byte then bit-inverted. Any exception
 * is reported on the console instead of propagating.
 */
using Microsoft.Win32;
using System;
using System.IO.Compression;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace CETS_Credentials_Tool
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                string terminalId = "";
                string agencyId = "";

                if (args.Length == 2)
                {
                    agencyId = args[0];
                    terminalId = args[1];

                    // All checks run before returning so every problem is reported at once; only
                    // the agency identifier must be all digits.
                    bool exit = false;
                    if (terminalId.Length != 6) { Console.WriteLine("ERROR: Please check length of TerminalID"); exit = true; }
                    if (agencyId.Length != 6) { Console.WriteLine("ERROR: Please check length of AgencyID"); exit = true; }
                    if (Regex.IsMatch(agencyId, "[^0-9]")) { Console.WriteLine("ERROR: Please check format of AgencyID"); exit = true; }

                    if (exit) return;
                }
                else
                {
                    if (args.Length == 0)
                    {
                        Console.WriteLine("Sets encrypted credentials for CETS");
                        Console.WriteLine("");
                        Console.WriteLine("USAGE: SetCETS AgencyID TerminalID");
                        Console.WriteLine("e.g SetCETS 520000 T12345");

                        return;
                    }
                    else
                    {
                        Console.WriteLine("ERROR: Please check number of arguments!");
                        return;
                    }
                }

                string un = agencyId.ToUpper() + "." + terminalId.ToUpper();
                string pw = terminalId.ToUpper();

                MemoryStream ms = new MemoryStream();
                StreamWriter zipWriter = new StreamWriter(new GZipStream(ms, CompressionMode.Compress), Encoding.UTF8);
                zipWriter.Write(pw);
                // Closing the writer flushes and finishes the gzip stream into ms; ToArray still
                // works after the MemoryStream is closed.
                zipWriter.Close();

                byte[] data = ms.ToArray();

                // XOR with 255 flips every bit, e.g. 0x1F becomes 0xE0; repeating it restores the
                // gzip bytes.
                for (int i = 0; i < data.Length; i++) data[i] ^= 255;

                // CreateSubKey opens the key if it exists, so earlier values are overwritten.
                RegistryKey rk = Registry.CurrentUser.CreateSubKey(@"Software\DradeRo\Cets");
                rk.SetValue("LogonUser", un);
                // A byte array is stored as a binary registry value.
                rk.SetValue("LogonPassword", data);
                rk.Close();

                Console.WriteLine("OK: CETS credentials set for " + un);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: Unable to set CETS credentials (" + ex.Message + ")");
            }

        }
    }
}
