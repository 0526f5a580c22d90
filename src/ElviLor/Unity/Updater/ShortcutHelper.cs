using System;
using System.IO;
using System.Text;

namespace ElviLor.Unity.Updater
{
	public static class ShortcutHelper
	{
		private const int HeaderSize = 0x4C;
		private const int HasLinkInfo = 0x02;
		private const int HasName = 0x04;
		private const int HasWorkingDir = 0x10;
		private const int IsUnicode = 0x80;
		private const int ShowNormal = 1;
		private const int LinkInfoHeaderSize = 0x1C;
		private const int VolumeIDAndLocalBasePath = 1;
		private const int VolumeIDSize = 0x11;
		private const int DriveFixed = 3;
		private static readonly Guid LinkCLSID = new Guid("00021401-0000-0000-C000-000000000046");

		public static void CreateShortcut(string name, string target, string description, string folder, string workingDirectory)
		{
			// The trailing null is part of the byte count, so every offset below includes it.
			byte[] localBasePath = Encoding.Default.GetBytes(target + "\0");

			Directory.CreateDirectory(folder);
			using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(folder, name + ".lnk"))))
			{
				writer.Write(HeaderSize);
				writer.Write(LinkCLSID.ToByteArray());
				writer.Write(HasLinkInfo | HasName | HasWorkingDir | IsUnicode);
				writer.Write(new byte[4 + 3 * 8 + 4 + 4]);
				writer.Write(ShowNormal);
				writer.Write(new byte[2 + 2 + 4 + 4]);

				// Size of the whole LinkInfo block: header, volume ID, base path bytes, plus one
				// byte for the empty suffix written last. For "C:\a.exe" (9 bytes with its null),
				// the size is 0x1C + 0x11 + 9 + 1 = 55.
				writer.Write(LinkInfoHeaderSize + VolumeIDSize + localBasePath.Length + 1);
				writer.Write(LinkInfoHeaderSize);
				writer.Write(VolumeIDAndLocalBasePath);
				writer.Write(LinkInfoHeaderSize);
				writer.Write(LinkInfoHeaderSize + VolumeIDSize);
				writer.Write(0);
				writer.Write(LinkInfoHeaderSize + VolumeIDSize + localBasePath.Length);
				writer.Write(VolumeIDSize);
				writer.Write(DriveFixed);
				writer.Write(0);
				// The volume label offset points at the single zero byte that follows, so the
				// label is empty.
				writer.Write(0x10);
				writer.Write((byte)0);
				writer.Write(localBasePath);
				writer.Write((byte)0);

				WriteStringData(writer, description);
				WriteStringData(writer, workingDirectory);
				// A zero block size ends the file.
				writer.Write(0);
			}
		}

		private static void WriteStringData(BinaryWriter writer, string s)
		{
			// The count is in UTF-16 characters, not bytes, and no terminator follows.
			writer.Write((ushort)s.Length);
			writer.Write(Encoding.Unicode.GetBytes(s));
		}
	}
}
