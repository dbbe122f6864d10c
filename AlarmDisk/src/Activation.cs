/*
 * Encodes and checks license keys. A 20-character activation key and an expiry date are scrambled
 * with a random 10-byte seed into a 76-character hex product key, and the same steps run in
 * reverse to recover and validate them. RegisterDemo and Register build product keys and send them
 * to the service through AlarmDiskPipeClient. IsRegistered and Register read stored keys back from
 * the registry through GetProductKeys and GetKey. CreateProductKey and GetKey must stay mirror
 * images: Crypt then Mask going in, Mask then Crypt coming out, with IDByteInKey placing each
 * byte.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using Microsoft.Win32;
using AlarmDiskShared;

namespace AlarmDisk
{
	public static class Activation
	{
		public const int KEY_LENGTH = 20;
		const int CRYPT_LENGTH = 10;
		const int DATE_LENGTH = 8;
		/// <summary>
		/// 76 hex characters give 38 bytes, exactly KEY_LENGTH + DATE_LENGTH + CRYPT_LENGTH (20 + 8
		/// + 10), which IDByteInKey must partition.
		/// </summary>
		const int PRODUCTKEY_LENGTH = 76;
		const int BYTE_SEED0 = 169;
		const int BYTE_SEED1 = 86;

		/// <summary>
		/// XORs the buffer with a keystream made by swapping entries of a copy of the key. The
		/// stream depends only on the key and the position, so a second call with the same key
		/// restores the original bytes, which is how GetKey undoes CreateProductKey. The key must
		/// be non-empty, because the modulo by key.Length would otherwise divide by zero.
		/// </summary>
		static void Crypt(ref byte[] buffer, byte[] key)
		{
			byte[] jumpTable = new byte[key.Length];
			ushort i = 0;
			byte j = 0, t = 0, w = 0, xortableidx = 0, xortable = 0;

			// The swaps work on a copy so that the caller's key array is left unchanged and can be
			// reused for the next buffer.
			key.CopyTo(jumpTable, 0);

			for (i = 0; i < buffer.Length; i++) {
				j = (byte)((j + 1) % key.Length);
				w = (byte)((w + jumpTable[(int)(j)]) % key.Length);
				t = (byte)jumpTable[(int)j];
				jumpTable[(int)j] = jumpTable[(int)w];
				jumpTable[(int)w] = t;
				xortableidx = (byte)((jumpTable[(int)j] + jumpTable[(int)w]) % key.Length);
				xortable = (byte)jumpTable[(int)xortableidx];
				buffer[(int)i] = (byte)(buffer[(int)i] ^ xortable);
			}
		}

		/// <summary>
		/// Starts at EXPIRED and only improves it. A "demo" type with no ADL value gives DEMO, a
		/// valid ADL gives ALMOST_EXPIRED, and an invalid one gives DEMO_EXPIRED. For "full", the
		/// first stored key that decodes validly decides: it gives ALMOST_EXPIRED if it expires
		/// within 14 days, otherwise ACTIVE. If no stored key decodes, the result stays EXPIRED.
		/// </summary>
		public static RegType IsRegistered()
		{
			RegType res = RegType.EXPIRED;

			string[] productKeys = null;

			RegistryKey rKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\MelsaRia\\AlarmDisk");

			if (rKey != null) {
				if (rKey.ValueCount > 0) {
					string s1 = "ADV";
					string lickeytype = (string)rKey.GetValue(s1);
					if (lickeytype != null) {
						if (lickeytype == "demo") {
							s1 = "ADL";
							string lickey = (string)rKey.GetValue(s1);
							if (lickey != null) {
								string cryptSeed = string.Empty;
								DateTime date;
								if (GetKey(lickey, out cryptSeed, out date))
									res = RegType.ALMOST_EXPIRED;
								else
									res = RegType.DEMO_EXPIRED;
							} else
								res = RegType.DEMO;
						} else if (lickeytype == "full") {
							if ((productKeys = Activation.GetProductKeys()) != null) {
								foreach (string key in productKeys) {
									string lickey = string.Empty;
									DateTime date;
									if (Activation.GetKey(key, out lickey, out date))
										if (DateTime.Now.AddDays(14) > date) {
											// The About window and the pipe message appear only
											// while no "warning" value exists under the key.
											if (rKey.GetValue("warning") == null) {
												AlarmDiskPipeClient.Write(WndSrvcCmd.VISTA_UPDATE, "ok");
												About ab = new About();
												ab.Show();
												ab.Activate();
											}
											res = RegType.ALMOST_EXPIRED;
											break;
										} else {
											res = RegType.ACTIVE;
											break;
									}
								}
							}
						}
					}
				}

				rKey.Close();
			}

			return res;
		}

		/// <summary>
		/// Pads "demoKey" with random letters and digits below code 122 up to 20 characters. The
		/// prefix is what ValidateKey accepts for demo keys. The expiry is 14 days ahead, and the
		/// method returns false only if the pipe write throws.
		/// </summary>
		public static bool RegisterDemo()
		{
			string keyRetVal = "demoKey";
			Random rand;
			char c;
			DateTime date = DateTime.Now;
			string productKey = null;

			rand = new Random((int)date.Ticks);
			while (keyRetVal.Length < KEY_LENGTH) {
				c = (char)rand.Next(122);
				if (Char.IsLetterOrDigit(c))
					keyRetVal += c;
			}

			productKey = Activation.CreateProductKey(keyRetVal, DateTime.Now.AddDays(14));

			try {
				AlarmDiskPipeClient.Write(WndSrvcCmd.VISTA_DEMO, productKey);
			} catch {
				return false;
			}

			return true;
		}

		/// <summary>
		/// Rejects a key that fails ValidateKey, and also one that already decodes from a stored
		/// product key. The new expiry is the later of one year from now and the latest expiry
		/// among the other valid stored keys. For example, a stored key valid for 18 more months
		/// extends the new key to that date.
		/// </summary>
		public static bool Register(string key)
		{
			if (!Activation.ValidateKey(key))
				return false;

			string[] pkeys = Activation.GetProductKeys();

			DateTime date = DateTime.Now.AddYears(1);

			if (pkeys != null) {
				string pkey = string.Empty;
				DateTime pkeyDate;

				foreach (string s in pkeys) {
					if (Activation.GetKey(s, out pkey, out pkeyDate))
						if (pkey != key) {
							if (pkeyDate > date)
								date = pkeyDate;
						} else
							return false;
				}
			}

			string productKey = Activation.CreateProductKey(key, date);

			try {
				AlarmDiskPipeClient.Write(WndSrvcCmd.VISTA_REG, productKey);
			} catch {
				return false;
			}

			return true;
		}

		/// <summary>
		/// Reads values named DEVICE_STRING0, DEVICE_STRING1 and so on, up to ValueCount minus one,
		/// and keeps only string-typed ones. It returns null rather than an empty array when the
		/// registry key is missing or nothing matches.
		/// </summary>
		static string[] GetProductKeys()
		{
			string[] retVal = null;

			// open registry key
			RegistryKey rKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Brilato\\2.0\\Prefs", false);

			if (rKey != null) {
				List<string> keys = new List<string>();
				object o = null;
				string s;

				for (int i = 0; i < rKey.ValueCount; i++) {
					s = string.Format("{0}{1}", "DEVICE_STRING", i);
					o = rKey.GetValue(s);
					if (o != null)
						if (rKey.GetValueKind(s) == RegistryValueKind.String)
							if (rKey.ValueCount > 0 && i != rKey.ValueCount)
								keys.Add((string)o);
				}
				if (keys.Count != 0) {
					retVal = new string[keys.Count];
					int j = 0;
					foreach (string s2 in keys) {
						retVal[j] = s2;
						j++;
					}
				}
			}

			return retVal;
		}

		/// <summary>
		/// An activation string that is not exactly 20 characters leaves the key bytes zero. The
		/// date is stored as the 8 bytes of DateTime.ToBinary.
		/// </summary>
		static string CreateProductKey(string activation, DateTime expireDate)
		{
			byte[] retVal = new byte[PRODUCTKEY_LENGTH / 2];
			byte[] key = new byte[KEY_LENGTH];
			byte[] time = BitConverter.GetBytes(expireDate.ToBinary());
			byte[] crypt = new byte[CRYPT_LENGTH];

			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				rng.GetBytes(crypt);

			if (activation.Length == KEY_LENGTH)
				for (int i = 0; i < key.Length; i++)
					key[i] = (byte)activation[i];

			Crypt(ref key, crypt);
			Crypt(ref time, crypt);
			// The seed is masked only after it has keyed Crypt, so GetKey must unmask it before
			// decrypting.
			Mask(ref crypt);
			Mask(ref key);

			int keyIdx = 0, dateIdx = 0, cryptIdx = 0, buffIdx = 0;
			for (buffIdx = 0; buffIdx < retVal.Length; buffIdx++)
				switch (IDByteInKey(buffIdx)) {
					case KeyItemType.Key:
						retVal[buffIdx] = key[keyIdx++];
						break;
					case KeyItemType.Date:
						retVal[buffIdx] = time[dateIdx++];
						break;
					case KeyItemType.Crypt:
						retVal[buffIdx] = crypt[cryptIdx++];
						break;
				}

			return BytesToHexString(retVal);
		}

		/// <summary>
		/// Returns true only if the string is 76 uppercase hex characters, every decoded key byte
		/// is a letter or digit, ValidateKey accepts the key, and the expiry lies in the future. On
		/// failure rKey is empty. rExpireDate holds the decoded date when it parsed, otherwise the
		/// time of the call.
		/// </summary>
		static bool GetKey(string productKey, out string rKey, out DateTime rExpireDate)
		{
			bool IsValidKey = false;
			rKey = string.Empty;
			rExpireDate = DateTime.Now;
			StringBuilder key = null;
			if (productKey.Length == PRODUCTKEY_LENGTH) {
				byte[] buff = Activation.HexStringToBytes(productKey);
				byte[] bKey = new byte[KEY_LENGTH];
				byte[] bExpireDate = new byte[DATE_LENGTH];
				byte[] bCrypt = new byte[CRYPT_LENGTH];

				if (buff != null) {
					key = new StringBuilder();

					int keyIdx = 0, dateIdx = 0, cryptIdx = 0, buffIdx = 0;
					for (buffIdx = 0; buffIdx < buff.Length; buffIdx++)
						switch (IDByteInKey(buffIdx)) {
							case KeyItemType.Key:
								bKey[keyIdx++] = buff[buffIdx];
								break;
							case KeyItemType.Date:
								bExpireDate[dateIdx++] = buff[buffIdx];
								break;
							case KeyItemType.Crypt:
								bCrypt[cryptIdx++] = buff[buffIdx];
								break;
						}

					Mask(ref bCrypt);
					Mask(ref bKey);
					Crypt(ref bKey, bCrypt);
					Crypt(ref bExpireDate, bCrypt);
					foreach (byte b in bKey) {
						if (Char.IsLetterOrDigit((char)b))
							key.Append((char)b);
						else {
							key = null;
							break;
						}
					}
					try {
						rExpireDate = DateTime.FromBinary(BitConverter.ToInt64(bExpireDate, 0));
					} catch { }
					if (key != null) {
						rKey = key.ToString();
						if (ValidateKey(rKey) && DateTime.Now < rExpireDate)
							IsValidKey = true;
						else
							rKey = string.Empty;
					}
				}
			}
			return IsValidKey;
		}

		private enum KeyItemType { Key, Date, Crypt };
		/// <summary>
		/// Tracing the rules: positions 0 to 29 hold date bytes at 4, 9, 14, 19, 24 and 29, seed
		/// bytes at 0, 6, 12, 18, 20 and 26, and key bytes elsewhere (18 of them). Positions 30 to
		/// 37 hold date at 33 and 37, key at 30 and 31, and seed at 32 and 34 to 36. That totals 20
		/// key, 8 date and 10 seed bytes.
		/// </summary>
		static KeyItemType IDByteInKey(int byteIdx)
		{
			KeyItemType result;

			if (byteIdx < 30) {
				if (((byteIdx % 5) == 4))
					result = KeyItemType.Date;
				else if ((byteIdx - byteIdx / (5 - (byteIdx / KEY_LENGTH % 4))) % 5 == 0)
					result = KeyItemType.Crypt;
				else
					result = KeyItemType.Key;
			} else {
				int i = byteIdx - 30;
				if(i % 4 == 3)
					result = KeyItemType.Date;
				else if (i < 2)
					result = KeyItemType.Key;
				else
					result = KeyItemType.Crypt;
			}

			return result;
		}

		/// <summary>
		/// Returns null for an empty or odd-length string, or for any character IsValidHex rejects,
		/// so lowercase hex fails.
		/// </summary>
		static byte[] HexStringToBytes(string hex)
		{
			byte[] retVal = null;

			if (hex != string.Empty && ((hex.Length % 2) == 0)) {
				retVal = new byte[hex.Length / 2];
				for (int i = 0; i < hex.Length; i += 2) {
					if (IsValidHex(hex[i]) && IsValidHex(hex[i + 1]))
						retVal[i / 2] = Convert.ToByte((hex[i]).ToString() + (hex[i + 1]).ToString(), 16);
					else {
						retVal = null;
						break;
					}
				}
			}

			return retVal;
		}

		static string BytesToHexString(byte[] bytes)
		{
			char[] hexChars = new char[bytes.Length * 2];
			byte b = 0;

			for (int i = 0; i < bytes.Length; i++) {
				b = (byte)(bytes[i] >> 4);
				// Adding 0x37 maps 10 to 15 onto 'A' to 'F' and adding 0x30 maps 0 to 9 onto
				// digits, so the output is uppercase and round-trips through HexStringToBytes.
				hexChars[i * 2] = (char)(b > 9 ? b + 0x37 : b + 0x30);
				b = (byte)(bytes[i] & 0xF);
				hexChars[i * 2 + 1] = (char)(b > 9 ? b + 0x37 : b + 0x30);
			}

			return new string(hexChars);
		}

		static bool IsValidHex(char h)
		{
			if ((h >= '0' && h <= '9') || (h >= 'A' && h <= 'F'))
				return true;
			else
				return false;
		}

		/// <summary>
		/// Only 20-character keys can pass. First the key is parsed as a base-10 number and its low
		/// bytes are masked against a fixed pattern. A parse exception, from non-digits or
		/// overflow, falls through to the demo check, which accepts any key starting with
		/// "demoKey".
		/// </summary>
		static bool ValidateKey(string key)
		{
			if (key.Length == KEY_LENGTH) {
				try {
					ulong key_number = Convert.ToUInt64(key, CRYPT_LENGTH);
					StringBuilder sKey = new StringBuilder();
					for (int i = 0; i < 8; i++)
						sKey.Append((char)((key_number >> 8 * i) & 0xFFul & "ALMDKV2N"[i]));

					if (String.Compare(sKey.ToString(), "ALMDKV2N") == 0)
						if (key_number + 1 != 0)
							return true;
				} catch {
				}

				try {
					if ((key).Substring(0, 7) == "demoKey")
							return true;
				} catch {
				}
			}

			return false;
		}

		/// <summary>
		/// An empty string returns true, since its length is even and the loop never runs.
		/// </summary>
		static bool IsValidHexString(string str)
		{
			bool retval = true;

			if (((str.Length % 2) == 0)) {
				for (int i = 0; i < str.Length; i++)
					if (!IsValidHex(str[i])) {
						retval = false;
						break;
					}
			} else
				retval = false;

			return retval;
		}

		/// <summary>
		/// XORs odd positions with BYTE_SEED0 and even positions with BYTE_SEED1. Applying it twice
		/// restores the data. Returns false only for null.
		/// </summary>
		static bool Mask(ref byte[] data)
		{
			if (data != null) {
				for(int i=0; i<data.Length; i++)
					if (i % 2 != 0)
						data[i] ^= BYTE_SEED0;
					else
						data[i] ^= BYTE_SEED1;
				return true;
			} else
				return false;
		}
	}
}
