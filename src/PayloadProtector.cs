/*
 * Encrypts and decrypts byte payloads with a passphrase, using Rijndael with 128-bit blocks, CBC
 * mode and PKCS7 padding. Protect picks a cipher suite and derives the key from the passphrase
 * through it. It builds a 16-byte IV by repeating one random byte and writes a three-byte header
 * before the ciphertext. Unprotect reads that header back to find the suite and rebuild the IV. It
 * returns null for a bad header, an unknown suite or a failing decryption read.
 */
using System;
using System.IO;
using System.Security.Cryptography;

internal static class PayloadProtector
{
	private static CipherSuite[] GetCipherSuites()
	{
		return new CipherSuite[]
		{
			new Sha256Hasher()
		};
	}

	private static SymmetricAlgorithm CreateAlgorithm()
	{
		return new RijndaelManaged
		{
			Mode = CipherMode.CBC,
			BlockSize = 128,
			Padding = PaddingMode.PKCS7
		};
	}

	private static byte[] Encrypt(byte[] key, byte[] iv, byte[] data)
	{
		SymmetricAlgorithm algorithm;
		algorithm = PayloadProtector.CreateAlgorithm();
		MemoryStream output;
		output = new MemoryStream();
		CryptoStream cryptoStream;
		cryptoStream = new CryptoStream(output, algorithm.CreateEncryptor(key, iv), CryptoStreamMode.Write);
		try
		{
			cryptoStream.Write(data, 0, data.Length);
			cryptoStream.FlushFinalBlock();
		}
		finally
		{
			cryptoStream.Dispose();
		}
		output.Flush();
		return output.ToArray();
	}

	private static byte[] Decrypt(byte[] key, byte[] iv, byte[] data)
	{
		SymmetricAlgorithm algorithm;
		algorithm = PayloadProtector.CreateAlgorithm();
		CryptoStream cryptoStream;
		cryptoStream = new CryptoStream(new MemoryStream(data), algorithm.CreateDecryptor(key, iv), CryptoStreamMode.Read);
		try
		{
			MemoryStream output;
			output = new MemoryStream();
			try
			{
				cryptoStream.CopyTo(output);
			}
			catch (Exception)
			{
				// A wrong key typically surfaces here as a padding error, and this turns it into a
				// null result instead of an exception.
				return null;
			}
			return output.ToArray();
		}
		finally
		{
			// Disposing can throw again on the same bad final block, so the error is swallowed.
			try
			{
				cryptoStream.Dispose();
			}
			catch (Exception)
			{
			}
		}
	}

	internal static byte[] Protect(string passphrase, byte[] data)
	{
		byte[] randomBytes = new byte[2];
		using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
		{
			generator.GetBytes(randomBytes);
		}
		CipherSuite[] suites = PayloadProtector.GetCipherSuites();
		// GetCipherSuites lists one suite, so the index is always 0; for example 200 % 1 = 0.
		CipherSuite suite = suites[randomBytes[0] % suites.Length];
		byte[] key = suite.DeriveKey(passphrase);
		byte ivByte;
		ivByte = randomBytes[1];
		byte[] iv;
		iv = new byte[16];
		for (int index = 0; index < iv.Length; index++)
		{
			iv[index] = ivByte;
		}
		byte[] encrypted;
		encrypted = PayloadProtector.Encrypt(key, iv, data);
		byte[] result;
		// Header layout: byte 0 is a zero marker, byte 1 is the suite's Order and byte 2 is the IV
		// byte, with the ciphertext starting at offset 3.
		result = new byte[encrypted.Length + 3];
		System.Array.Copy(encrypted, 0, result, 3, encrypted.Length);
		result[0] = 0;
		result[1] = suite.Order();
		result[2] = ivByte;
		return result;
	}

	internal static byte[] Unprotect(string passphrase, byte[] data)
	{
		if (data == null || data.Length < 3 || data[0] != 0)
		{
			return null;
		}
		CipherSuite selected = null;
		// The suite is matched by its Order byte, so Protect and Unprotect must see the same suite
		// list.
		foreach (CipherSuite suite in PayloadProtector.GetCipherSuites())
		{
			if (suite.Order() == data[1])
			{
				selected = suite;
				break;
			}
		}
		if (selected == null)
		{
			return null;
		}
		byte[] key;
		key = selected.DeriveKey(passphrase);
		byte ivByte;
		ivByte = data[2];
		byte[] iv;
		iv = new byte[16];
		for (int index = 0; index < iv.Length; index++)
		{
			iv[index] = ivByte;
		}
		byte[] encrypted;
		encrypted = new byte[data.Length - 3];
		System.Array.Copy(data, 3, encrypted, 0, encrypted.Length);
		return PayloadProtector.Decrypt(key, iv, encrypted);
	}
}
