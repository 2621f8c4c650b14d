// Stand-in for the vendor's AutoMate.Utilities.v11 library: only the members AgentUpdater calls.
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AutoMate.Utilities.v11
{
    public static class StringManager
    {
        // The stand-in's own passphrase; the README's openssl command encrypts with it
        private const string Passphrase = "AgentUpdaterStandIn";

        public static void GuardedWriteToEventLog(string source, string message, EventLogEntryType type)
        {
            // The guard: a log that can't be written never stops the caller
            try
            {
                if (!EventLog.SourceExists(source))
                    EventLog.CreateEventSource(source, "Application");
                EventLog.WriteEntry(source, message, type);
            }
            catch (Exception)
            { }
        }

        public static string DecryptTripleDESSalted(string value)
        {
            // OpenSSL's salted form: "Salted__", 8 bytes of salt, then the CBC cipher text
            byte[] data = Convert.FromBase64String(value);
            byte[] salt = data.Skip(8).Take(8).ToArray();
            byte[] pass = Encoding.UTF8.GetBytes(Passphrase);

            // EVP_BytesToKey with MD5: each block hashes the previous block, the passphrase and the salt
            byte[] keyAndIv = new byte[0];
            byte[] block = new byte[0];
            using (MD5 md5 = MD5.Create())
            {
                while (keyAndIv.Length < 32)
                {
                    block = md5.ComputeHash(block.Concat(pass).Concat(salt).ToArray());
                    keyAndIv = keyAndIv.Concat(block).ToArray();
                }
            }

            using (TripleDES tripleDes = TripleDES.Create())
            using (ICryptoTransform decryptor = tripleDes.CreateDecryptor(keyAndIv.Take(24).ToArray(), keyAndIv.Skip(24).Take(8).ToArray()))
            {
                byte[] plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
