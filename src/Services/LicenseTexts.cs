/*
 * Supplies two user-facing prompt strings that are kept as base64 AES-256-CBC data and decrypted
 * again on every property read. Each blob is a 16-byte IV followed by the ciphertext, and the key
 * is the SHA-256 hash of a fixed string. Any decryption failure is logged and yields an empty
 * string, so callers get "" rather than an exception.
 */
using System.Security.Cryptography;
using System.Text;

namespace BastionFirewall.Services;

/// <summary>
/// 授权提示文案：密文放在代码里，源码中不直接出现可读句子。
/// </summary>
public static class LicenseTexts
{
    private const string EncryptedUnauthorized = "VTBqbOpohCP301/iqXylaH3n3nXVRyMwo9Im1oe7MbKrYMYHOsrmgkFkRlT0HP+GOtiqLmjq2jgMv0xkhyDvukzqoUH1RtVG1BVW1FUJY3a6UsJgvL8K5EjR3awQMFdk28eA6oLW0epDQgzJmo8mUIfHo1TKU0BEG8zd89CQmad1fZEyT/4BGCN8HF7IwZ/qLCQXQl6CbrHAWx4IxzooXLOMCUrFAv+9PL2tqSqQRYI0YlasbwL7pY6kbLGxk0kE6z6zbSm2rClOvf8BiV5UF1KNcdZt8L3lJ7LKYexwIpY=";
    private const string EncryptedAuthorized = "SmNGjRugIpH2JNFCIKQ43R5z+57adJ0nlBCNMg5JeAg3iOTP8LfWIUelEtTuTUCsWtaDj4gHGJvD8zplHAi2/g==";

    /// <summary>未授权时开启防护的提示。</summary>
    public static string UnauthorizedPrompt => Decrypt(EncryptedUnauthorized);

    /// <summary>授权成功弹窗文案。</summary>
    public static string AuthorizedPrompt => Decrypt(EncryptedAuthorized);

    /// <summary>
    /// Input shorter than 32 bytes, meaning less than an IV plus one cipher block, returns an empty
    /// string without trying to decrypt.
    /// </summary>
    private static string Decrypt(string base64)
    {
        try
        {
            var all = Convert.FromBase64String(base64);
            if (all.Length < 32)
                return string.Empty;
            var iv = new byte[16];
            var cipher = new byte[all.Length - 16];
            Buffer.BlockCopy(all, 0, iv, 0, 16);
            Buffer.BlockCopy(all, 16, cipher, 0, cipher.Length);

            byte[] key;
            using (var sha = SHA256.Create())
                key = sha.ComputeHash(Encoding.UTF8.GetBytes("<TEXT_KEY>"));

            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV = iv;
            using var dec = aes.CreateDecryptor();
            // A wrong key or damaged data usually fails the PKCS7 padding check here, which the
            // catch turns into an empty string.
            var pt = dec.TransformFinalBlock(cipher, 0, cipher.Length);
            return Encoding.UTF8.GetString(pt);
        }
        catch (Exception ex)
        {
            Helpers.LogFile.Write("授权提示解密失败: " + ex.Message);
            return string.Empty;
        }
    }
}
