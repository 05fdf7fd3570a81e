using System;
using System.Security.Cryptography;
using System.Text;

namespace Dorrabex.QMagic.WebTerminal.Helpers
{
    public static class UserHelper
    {
        // Şifre ve PIN, SHA-256 özetinin Base64 hali olarak saklanır.
        public static string HashPassword(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }
    }
}
