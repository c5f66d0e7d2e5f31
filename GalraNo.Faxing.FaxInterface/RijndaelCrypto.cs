/*
 * Encrypts and decrypts strings and files with Rijndael under a key and IV derived from a
 * password. CryptoUtil is a non-instantiable front that passes its fixed account password to the
 * string methods; RijndaelCrypto's methods are internal to this assembly. Every method derives the
 * key and IV the same way, so output from an Encrypt method is reversed by the matching Decrypt
 * method given the same password.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace GalraNo.Faxing.FaxInterface
{
  /// <summary>
  /// Common code to encrypt / decrypt Rijndael strings
  /// </summary>
  public sealed class CryptoUtil
  {
    /// <summary>
    /// private constant Password for all Account types
    /// </summary>
    private const string ACT_PWD = "!";

    /// <summary>
    /// Private Constructor to prevent instance creation
    /// </summary>
    private CryptoUtil()
    {
    }

    /// <summary>
    /// Encrypt Account Strings
    /// </summary>
    public static string EncryptAccount(string text)
    {
      return RijndaelCrypto.EncryptString(text, ACT_PWD);
    }

    /// <summary>
    /// Decrypt Account Strings
    /// </summary>
    public static string DecryptAccount(string text)
    {
      return RijndaelCrypto.DecryptString(text, ACT_PWD);
    }

  }

  public class RijndaelCrypto
  {
    internal static string EncryptString(string inputText, string password)
    {
      RijndaelManaged RijndaelCipher = new RijndaelManaged();
      // Text is encoded as UTF-16, two bytes per character, so "abc" becomes 6 bytes, padded to
      // one 16-byte block and Base64-encoded into 24 characters.
      byte[] PlainText = System.Text.Encoding.Unicode.GetBytes(inputText);
      // The salt is the ASCII digits of the password's length, e.g. a 12-character password gives
      // the bytes of "12".
      byte[] Salt = Encoding.ASCII.GetBytes(password.Length.ToString());
      PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(password, Salt);

      // Key and IV come from consecutive GetBytes calls on one PasswordDeriveBytes, 32 bytes for a
      // 256-bit key then 16 for the 128-bit block's IV; decryption must draw them in the same
      // order.
      ICryptoTransform Encryptor = RijndaelCipher.CreateEncryptor(SecretKey.GetBytes(32), SecretKey.GetBytes(16));

      MemoryStream memoryStream = new MemoryStream();
      CryptoStream cryptoStream = new CryptoStream(memoryStream, Encryptor, CryptoStreamMode.Write);
      cryptoStream.Write(PlainText, 0, PlainText.Length);
      // FlushFinalBlock writes the padded last block, which ToArray would otherwise miss.
      cryptoStream.FlushFinalBlock();
      byte[] CipherBytes = memoryStream.ToArray();
      memoryStream.Close();
      cryptoStream.Close();
      return Convert.ToBase64String(CipherBytes);
    }

    internal static string DecryptString(string inputText, string password)
    {
      RijndaelManaged RijndaelCipher = new RijndaelManaged();
      // Malformed Base64 throws FormatException to the caller.
      byte[] EncryptedData = Convert.FromBase64String(inputText);
      byte[] Salt = Encoding.ASCII.GetBytes(password.Length.ToString());
      PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(password, Salt);
      ICryptoTransform Decryptor = RijndaelCipher.CreateDecryptor(SecretKey.GetBytes(32), SecretKey.GetBytes(16));
      MemoryStream memoryStream = new MemoryStream(EncryptedData);
      CryptoStream cryptoStream = new CryptoStream(memoryStream, Decryptor, CryptoStreamMode.Read);
      // Padding makes ciphertext at least as long as plaintext, so this buffer fits the result and
      // only DecryptedCount bytes are decoded.
      byte[] PlainText = new byte[EncryptedData.Length];
      int DecryptedCount = cryptoStream.Read(PlainText, 0, PlainText.Length);
      memoryStream.Close();
      cryptoStream.Close();
      return Encoding.Unicode.GetString(PlainText, 0, DecryptedCount);
    }

    internal static void EncryptFile(string fileLocation, string fileDestination, string password)
    {
      RijndaelManaged RijndaelCipher = new RijndaelManaged();
      // The files are closed even when opening the destination or encrypting fails.
      using (FileStream fsInput = new FileStream(fileLocation, FileMode.Open, FileAccess.Read))
      using (FileStream fsEncrypted = new FileStream(fileDestination, FileMode.Create, FileAccess.Write))
      {
        byte[] Salt = Encoding.ASCII.GetBytes(password.Length.ToString());
        PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(password, Salt);
        ICryptoTransform Encryptor = RijndaelCipher.CreateEncryptor(SecretKey.GetBytes(32), SecretKey.GetBytes(16));
        CryptoStream cryptostream = new CryptoStream(fsEncrypted, Encryptor, CryptoStreamMode.Write);
        int data;
        while ((data = fsInput.ReadByte()) != -1)
        {
          cryptostream.WriteByte((byte)data);
        }
        // Closing the CryptoStream writes the final padded block, so it must happen before the
        // destination file closes.
        cryptostream.Close();
        fsInput.Close();
        fsEncrypted.Close();
      }
      RijndaelCipher.Clear();
    }

    internal static void DecryptFile(string fileLocation, string fileDestination, string password)
    {
      RijndaelManaged RijndaelCipher = new RijndaelManaged();
      // The files are closed even when decrypting fails, for example on a wrong password.
      using (FileStream fsInput = new FileStream(fileLocation, FileMode.Open, FileAccess.Read))
      using (FileStream fsDecrypted = new FileStream(fileDestination, FileMode.Create, FileAccess.Write))
      {
        byte[] Salt = Encoding.ASCII.GetBytes(password.Length.ToString());
        PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(password, Salt);
        ICryptoTransform Decryptor = RijndaelCipher.CreateDecryptor(SecretKey.GetBytes(32), SecretKey.GetBytes(16));
        CryptoStream cryptostream = new CryptoStream(fsInput, Decryptor, CryptoStreamMode.Read);
        int data;
        while ((data = cryptostream.ReadByte()) != -1)
        {
          fsDecrypted.WriteByte((byte)data);
        }
        cryptostream.Close();
        fsInput.Close();
        fsDecrypted.Close();
      }
      RijndaelCipher.Clear();
    }
  }
}
