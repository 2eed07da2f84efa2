using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace PelriLin
{
    class Global
    {
        public static List<Channel> Channels = new List<Channel>(0);

        public static List<Account> Accounts = new List<Account>(0);

        public static List<Client>  Clients  = new List<Client>(0);

        public static StreamWriter DataLogger = File.AppendText("DataLog.log");

        public static List<string> LoggedData = new List<string>(1);

        public static void LogData(string Message)
        {
            string mess = String.Format("[{0}]: {1}", DateTime.Now.ToString("M/d/yy HH:mm:ss.fff"), Message);
            lock (LoggedData)
            {
                // Keeps only the last ten messages: once ten are held, the oldest is dropped before
                // the new one is added.
                if (LoggedData.Count < 10)
                    LoggedData.Capacity += 1;
                else
                {
                    LoggedData.RemoveAt(0);
                }
                LoggedData.Add(mess);
                // File errors are swallowed so logging still reaches the console after the writer
                // fails or is closed.
                try
                {
                    DataLogger.WriteLine(mess);
                    DataLogger.Flush();
                }
                catch { }
                Console.WriteLine(mess);
            }
        }

        // Helper to create an MD5 hash as an uppercase hex string.
        public static string MD5(string Input)
        {
            // Use input string to calculate MD5 hash
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            // ASCII encoding turns every non-ASCII character into '?', so distinct inputs
            // differing only there give the same hash.
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(Input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // Convert the byte array to hexadecimal string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        // returns true if the given string when cast to a char[] is only composed of letters, numbers, and underscores
        public static bool ValidName(string Test)
        {
            if (String.IsNullOrEmpty(Test)) return false;
            for (int i = 0; i < Test.Length; i++)
            {
                if (!Char.IsLetter(Test[i]) && !Char.IsNumber(Test[i]) && !Test[i].Equals('_'))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool IsNameRestricted(string Test)
        {
            // Channel names match case-insensitively, so "the_lounge" is restricted while
            // "The_Lounge" exists; a null Test throws.
            string _Test = Test.ToLower();

            if (_Test == "server") return true;

            foreach (Channel c in Channels)
                if (c.Name.ToLower() == _Test) return true;
            return false;
        }

        // Function to hash a string using the SHA256 algorithm.
        public static String Sha256(String Input)
        {
            SHA256 sha256Hash = SHA256.Create();
            // UTF-16 bytes are hashed here, unlike the ASCII bytes MD5 uses, and the hex comes out
            // lowercase.
            byte[] bytes = System.Text.Encoding.Unicode.GetBytes(Input);
            byte[] hash = sha256Hash.ComputeHash(bytes);
            string Hash = string.Empty;
            foreach (byte i in hash)
            {
                Hash += string.Format("{0:x2}", i);
            }
            return Hash;
        }
        
        public static String HashPass(string Salt, string RawPass)
        {
            // PBKDF2 with SHA-256 and 100000 rounds; the salt is hashed to 32 uppercase hex
            // characters first.
            using (Rfc2898DeriveBytes Pbkdf2 = new Rfc2898DeriveBytes(RawPass, Encoding.ASCII.GetBytes(MD5(Salt)), 100000, HashAlgorithmName.SHA256))
                return Convert.ToBase64String(Pbkdf2.GetBytes(32));
        }
    }
}
