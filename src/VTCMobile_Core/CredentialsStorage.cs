/*
 * Persists one set of login credentials as a three-line text file in the user's personal folder
 * and reads it back. Lines map to fields by position: email, password, then company code. Saving
 * deletes the old file and then writes all three lines. Reading turns absent or blank lines into
 * null. Every method catches its own exceptions, logs them and reports failure through a null or
 * false result, and each is virtual so a subclass can replace the storage.
 */
using System;
using Newtonsoft.Json;
using System.IO;

namespace VTCMobile_Core
{
    public class CredentialsStorage
    {
        /// <summary>
        /// Any of the three properties may be null after a read; an empty file still yields a
        /// bundle whose fields are all null.
        /// </summary>
        public class CredentialsBundle
        {
            public CredentialsBundle() { }
            public string Email { get; set; }
            public string Password { get; set; }
            public string CompanyCode { get; set; }
        }

        /// <summary>
        /// Static, so every instance reads and writes the same file.
        /// </summary>
        private static string CredentialsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "credentials");

        public CredentialsStorage() { }

        public virtual CredentialsBundle GetSavedCredentials()
        {
            Console.WriteLine("CredentialsStorage.GetSavedCredentials");
            try
            {
                // A missing or unreadable file throws here and ends in the catch, which returns
                // null rather than an empty bundle.
                var data = File.ReadAllLines(CredentialsFilePath);
                string email = null;
                string password = null;
                string companyCode = null;
                if (data.Length > 0) email = data[0];
                if (data.Length > 1) password = data[1];
                if (data.Length > 2) companyCode = data[2];
                // A null passed to SaveCredentials is written as an empty line, and these checks
                // turn it back into null.
                if (string.IsNullOrWhiteSpace(email)) email = null;
                if (string.IsNullOrWhiteSpace(password)) password = null;
                if (string.IsNullOrWhiteSpace(companyCode)) companyCode = null;
                Console.WriteLine("CredentialsStorage.GetSavedCredentials read credentials");
                return new CredentialsBundle
                {
                    Email = email,
                    Password = password,
                    CompanyCode = companyCode
                };
            }
            catch (Exception e)
            {
                Console.WriteLine("CredentialsStorage.GetSavedCredentials ERROR : " + e.Message);
                return null;
            }
        }

        public virtual bool SaveCredentials(string email, string password, string companyCode)
        {
            Console.WriteLine("CredentialsStorage.SaveCredentials");
            try
            {
                Console.WriteLine("CredentialsStorage.SaveCredentials clearing previous credentials");
                // Clear previous data
                ClearSavedCredentials();
                Console.WriteLine("CredentialsStorage.SaveCredentials saving credentials");
                // Write new data
                var data = new string [] { email, password, companyCode };
                // The result of the clear above is not checked; only an exception from this write
                // makes the method return false.
                File.WriteAllLines(CredentialsFilePath, data);

                Console.WriteLine("CredentialsStorage.SaveCredentials saved credentials");
                return true;
            }
            catch(Exception e)
            {
                Console.WriteLine("CredentialsStorage.SaveCredentials ERROR : " + e.Message);
                return false;
            }
        }

        public virtual bool ClearSavedCredentials()
        {
            Console.WriteLine("CredentialsStorage.ClearSavedCredentials");
            try
            {
                // File.Delete does not throw when the file is already absent, so clearing with
                // nothing saved still returns true.
                File.Delete(CredentialsFilePath);
                Console.WriteLine("CredentialsStorage.ClearSavedCredentials cleared credentials");
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("CredentialsStorage.ClearSavedCredentials ERROR : " + e.Message);
                return false;
            }
        }
    }
}
