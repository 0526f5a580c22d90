/*
 * Installs product content from downloaded zip archives, either as plain files under a product
 * directory or as entries in a password-protected per-product vault zip ending in ".dat". The
 * vault password is held in s_sVaultKey, which InitVaultKey must set from settings before OpenFile
 * reads a vault or UnzipProduct and SaveTextToVault write one. UnzipProduct opens or creates the
 * product's ".tmp" vault and passes each entry of the downloaded archive to UnzipProductFileEntry.
 * That method sends vault paths through SaveStreamToFile to SaveFileToTempVault, which expands
 * .pak, .ppk, .mod and .ext packages into folders of entries, and writes every other path to disk.
 * Memory streams added to the temp vault are collected in a fileStreams list and disposed only
 * after the vault zip is saved, because DotNetZip reads added entry streams during Save. Most
 * failures are logged through fg_log and reported as a false result rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using ElviLor.Unity.Updater;
using ElviLor.Unity.Updater.Control;
using ElviLor.Unity.Updater.Data;
using Ionic.Zip;
using Ionic.Zlib;
using Unity.Collections;
using UnityEngine;

namespace ElviLor.Unity.Updater
{
    class FileManager
    {
        /// <summary>
        /// Password for vault entries. It stays empty until InitVaultKey finds a vaultHash, and
        /// IsValidVaultKey reports whether it has been set.
        /// </summary>
        static string s_sVaultKey = string.Empty;
        /// <summary>
        /// Written only by UnzipToFolder, which clears it on entry and stores the latest failure
        /// message; that method returns true only when it is still empty at the end.
        /// </summary>
        public static string s_lastError;

        public static bool IsValidVaultKey()
        {
            return !string.IsNullOrEmpty(s_sVaultKey);
        }

        /// <summary>
        /// Clears the key first, so a missing or empty vaultHash leaves the key empty instead of
        /// keeping an earlier one. Otherwise the key is derived by passing the hash, with a fixed
        /// suffix appended, to Utils.StringToHashHex.
        /// </summary>
        public static void InitVaultKey()
        {
            s_sVaultKey = string.Empty;
            if (!string.IsNullOrEmpty(fg_settings.Instance.vaultHash))
            {
                s_sVaultKey = Utils.StringToHashHex(fg_settings.Instance.vaultHash + "ElviLor");
            }
        }

        /// <summary>
        /// Builds the vault archive path as vaultPath combined with "&lt;productID&gt;.dat", using
        /// the settings VaultPath when vaultPath is null; for example productID "core" with
        /// vaultPath "V" gives "V/core.dat" with the platform separator. The two reserved IDs
        /// checked below ignore vaultPath and always resolve under dataPath/vault.
        /// </summary>
        public static string GetVaultFileName(string productID, string vaultPath = null)
        {
            if (vaultPath == null)
            {
                vaultPath = fg_settings.Instance.VaultPath;
            }
            string sFile = Path.Combine(vaultPath, productID + ".dat");

            if (productID == "ElviLorUpdater" || productID == "ElviLor")
            {
                sFile = Path.Combine(fg_settings.Instance.dataPath, "vault", productID + ".dat");
            }

            return sFile;
        }

        /// <summary>
        /// The temp vault sits beside the real one with ".tmp" appended, for example
        /// "core.dat.tmp". SaveTextToVault and UnzipProduct write here, while OpenFile and
        /// FileExistsProductVault read the file without the suffix.
        /// </summary>
        public static string GetTempVaultFileName(string productID)
        {
            return GetVaultFileName(productID) + ".tmp";
        }

        /// <summary>
        /// Copies root into dest recursively, creating missing subdirectories before descending
        /// into them; dest itself must already exist. File.Copy is called without overwrite, so a
        /// file already present in dest throws, and nothing here catches it.
        /// </summary>
        public static void CloneDirectory(string root, string dest)
        {
            foreach (string directory in Directory.GetDirectories(root))
            {
                string dirName = Path.GetFileName(directory);
                if (!Directory.Exists(Path.Combine(dest, dirName)))
                {
                    Directory.CreateDirectory(Path.Combine(dest, dirName));
                }
                CloneDirectory(directory, Path.Combine(dest, dirName));
            }

            foreach (string file in Directory.GetFiles(root))
            {
                File.Copy(file, Path.Combine(dest, Path.GetFileName(file)));
            }
        }

        /// <summary>
        /// Backslashes are turned into forward slashes first, so "modules\a.mod" and
        /// "modules/a.mod" both match. Only these four top-level folders count as vault content,
        /// and the comparison is case-sensitive.
        /// </summary>
        public static bool IsVaultFilePath(string sName)
        {
            string sFileName = sName.Replace("\\", "/");
            if (sFileName.StartsWith("rulesets/") || sFileName.StartsWith("portraits/") ||
                sFileName.StartsWith("modules/") || sFileName.StartsWith("extensions/"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Package extensions whose contents are stored exploded in the vault. The comparison is
        /// case-sensitive, so ".PAK" does not match.
        /// </summary>
        public static bool IsVaultExplodeFile(string sName)
        {
            string sExt = Path.GetExtension(sName);
            return (sExt == ".pak" || sExt == ".ppk" || sExt == ".mod" || sExt == ".ext");
        }

        /// <summary>
        /// Maps a package to the folder prefix that its exploded entries use: "modules/foo.mod"
        /// gives "modules/foo/". A name with no directory part gets an empty directory, so
        /// "foo.mod" gives "/foo/".
        /// </summary>
        public static string GetVaultExplodePath(string sName)
        {
            return Path.GetDirectoryName(sName).Replace("\\", "/") + "/" + Path.GetFileNameWithoutExtension(sName) + "/";
        }

        /// <summary>
        /// Checks the non-temp vault. For a package it looks for any non-empty entry under the
        /// package's exploded prefix; for any other file it looks for a non-empty entry whose
        /// slash-normalised name equals sFile exactly. Any failure to open or read the vault,
        /// including a missing vault file, gives false.
        /// </summary>
        public static bool FileExistsProductVault(string sProduct, string sFile)
        {
            UnityEngine.Debug.Log("FileManager.FileExistsProductVault(): " + GetVaultFileName(sProduct));
            bool bExists = false;
            try
            {
                using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(GetVaultFileName(sProduct)))
                {
                    if (IsVaultExplodeFile(sFile))
                    {
                        string sPath = GetVaultExplodePath(sFile);
                        foreach (Ionic.Zip.ZipEntry entry in zip.Entries)
                        {
                            // Zero-size entries, such as directory entries, are skipped, so a
                            // prefix that holds only folders does not count as present.
                            if (entry.UncompressedSize > 0 && entry.FileName.Replace("\\", "/").StartsWith(sPath))
                            {
                                bExists = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        foreach (Ionic.Zip.ZipEntry entry in zip.Entries)
                        {
							UnityEngine.Debug.Log("Looking for "+ sFile +", found "+ entry.FileName.Replace("\\", " / "));
                            if (entry.UncompressedSize > 0 && entry.FileName.Replace("\\", "/") == sFile)
                            {
                                bExists = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                bExists = false;
            }

            return bExists;
        }

        /// <summary>
        /// Copies a file from the product's vault into zf, which the caller owns and must save. For
        /// a package, each non-empty entry under its exploded prefix is copied in turn, stopping at
        /// the first failure. A package with no such entries is logged and counted as a success.
        /// </summary>
        public static bool CopyFileProductVaultToTemp(string sProduct, string sFile, Ionic.Zip.ZipFile zf)
        {
            bool bSaved = false;
            if (IsVaultExplodeFile(sFile))
            {
                string sPath = GetVaultExplodePath(sFile);
                Dictionary<string, bool> files = new Dictionary<string, bool>();
                using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(GetVaultFileName(sProduct)))
                {
                    foreach (Ionic.Zip.ZipEntry entry in zip.Entries)
                    {
                        if (entry.UncompressedSize > 0 && entry.FileName.Replace("\\", "/").StartsWith(sPath))
                        {
                            // Keys are the raw entry names, not the slash-normalised ones, because
                            // OpenFile later looks each one up by name in the same archive. Using
                            // a dictionary also drops duplicate names.
                            files[entry.FileName] = true;
                        }
                    }
                }
                if (files.Count > 0)
                {
                    foreach (string s in files.Keys)
                    {
                        bSaved = CopyFileProductVaultToTempHelper(sProduct, s, zf);
                        if (bSaved == false)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("   found empty package (").Append(sFile).Append(") in product (").Append(sProduct).Append(").");
                    fg_log.AddMessage(sb.ToString());
                    bSaved = true;
                }
            }
            else
            {
                bSaved = CopyFileProductVaultToTempHelper(sProduct, sFile, zf);
            }

            return bSaved;
        }

        /// <summary>
        /// Extracts one entry through OpenFile, buffers it, and hands it to SaveStreamToFile with
        /// the product name so that it is added to zf. The buffered streams are disposed here only
        /// on failure.
        /// </summary>
        private static bool CopyFileProductVaultToTempHelper(string sProduct, string sFile, Ionic.Zip.ZipFile zf)
        {
            using (Stream str = OpenFile(sFile, sProduct))
            {
                if (str == null)
                {
                    StringBuilder sb1 = new StringBuilder();
                    sb1.Append("Unable to open file (").Append(sFile).Append(") in product (").Append(sProduct).Append(") from content vault.");
                    fg_log.AddError("CopyVaultFile", sb1.ToString());
                    return false;
                }

                List<MemoryStream> fileStreams = new List<MemoryStream>();
                // The bytes are copied into a new MemoryStream because zf reads the stream only
                // when it is saved, after str has been disposed at the end of this using block.
                MemoryStream vaultStream = new MemoryStream(ReadStreamToEnd(str));
                fileStreams.Add(vaultStream);
                if (!FileManager.SaveStreamToFile(vaultStream, sFile, zf, fileStreams, sProduct))
                {
                    StringBuilder sb1 = new StringBuilder();
                    sb1.Append("Unable to save file (").Append(sFile).Append(") in product (").Append(sProduct).Append(") to content vault.");
                    fg_log.AddError("CopyVaultFile", sb1.ToString());
                    foreach (MemoryStream ms in fileStreams)
                    {
                        ms.Dispose();
                        ms.Close();
                    }
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true when creating the directory failed and false when it succeeded. An existing
        /// directory counts as success.
        /// </summary>
        public static bool DirectoryCreateSafe(string sDirectory)
        {
            bool bError = false;
            try
            {
                Directory.CreateDirectory(sDirectory);
            }
            catch (Exception)
            {
                bError = true;
            }
            return bError;
        }

        /// <summary>
        /// Creates the directory with an access rule that gives the world SID full control,
        /// inherited by subfolders and files, and returns true on success. Any exception is caught
        /// and logged together with the directory path and the exception text.
        /// </summary>
        public static bool DirectoryCreateWithSecurity(string sDirectory, bool bShowError = false)
        {
            bool bSuccess = false;
            string sError = string.Empty;

            try
            {
                FileSystemAccessRule rule = new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow
                );

                DirectorySecurity security = new DirectorySecurity();
                security.AddAccessRule(rule);

                Directory.CreateDirectory(sDirectory, security);
                bSuccess = true;
            }
            catch (Exception err)
            {
                sError = err.ToString();
            }

            if (!bSuccess)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Unable to create Start Menu shortcuts.").AppendLine()
                    .Append("CreateDirectory failed. (").Append(sDirectory).AppendLine(")").AppendLine()
                    .Append("Error: ").Append(sError);

                fg_log.AddError("DirectoryCreateWithSecurity", sb.ToString());
            }

            return bSuccess;
        }

        /// <summary>
        /// Removes subdirectories depth-first before the directory itself. Without bDeleteFiles, a
        /// directory that still holds files fails to delete and the exception is swallowed, so only
        /// empty branches of the tree are removed.
        /// </summary>
        public static void DirectoryDeleteRecursive(string sDirectory, bool bDeleteFiles = false)
        {
            foreach (string directory in Directory.GetDirectories(sDirectory))
            {
                DirectoryDeleteRecursive(directory, bDeleteFiles);
            }

            if (bDeleteFiles)
            {
                foreach (string file in Directory.GetFiles(sDirectory))
                {
                    FileDeleteSafe(file);
                }
            }

            try
            {
                Directory.Delete(sDirectory);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A failed move is logged and not thrown, so the caller cannot tell from this call whether
        /// the move happened.
        /// </summary>
        public static void FileMoveSafe(string sSrc, string sDst)
        {
            try
            {
                File.Move(sSrc, sDst);
            }
            catch (Exception e)
            {
                fg_log.AddError("FileMoveSafe", "Could not move file: " + e.ToString());
            }
        }

        /// <summary>
        /// All exceptions are swallowed, so a locked or protected file is silently left in place.
        /// </summary>
        public static void FileDeleteSafe(string sFile)
        {
            try
            {
                File.Delete(sFile);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Decodes the bytes as UTF-8. ReadStreamToEnd rewinds seekable streams, so the whole
        /// content is decoded regardless of the current position.
        /// </summary>
        public static string GetStringFromStream(Stream stream)
        {
            var bytes = ReadStreamToEnd(stream);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Reads a seekable stream from its start, or any other stream from its current position,
        /// into a buffer that doubles whenever it fills, then trims the result to the exact length.
        /// The original position is restored in the finally block even when a read throws. Example
        /// with 5000 bytes: the first reads fill 4096 bytes, the probe byte makes it 4097 in an
        /// 8192 buffer, the next read returns the remaining 903 bytes, and the result is trimmed to
        /// a 5000-byte array.
        /// </summary>
        public static byte[] ReadStreamToEnd(Stream stream)
        {
            long originalPosition = 0;
            if (stream.CanSeek)
            {
                originalPosition = stream.Position;
                stream.Position = 0;
            }

            try
            {
                byte[] readBuffer = new byte[4096];

                int totalBytesRead = 0;
                int bytesRead;

                while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
                {
                    totalBytesRead += bytesRead;

                    if (totalBytesRead == readBuffer.Length)
                    {
                        // When the buffer is exactly full, one extra byte is probed before
                        // growing. A stream of exactly 4096 bytes gets -1 here, the next Read asks
                        // for zero bytes and returns 0, and the loop ends without reallocating.
                        int nextByte = stream.ReadByte();
                        if (nextByte != -1)
                        {
                            byte[] temp = new byte[readBuffer.Length * 2];
                            Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
                            Buffer.SetByte(temp, totalBytesRead, (byte)nextByte);
                            readBuffer = temp;
                            totalBytesRead++;
                        }
                    }
                }

                byte[] buffer = readBuffer;
                if (readBuffer.Length != totalBytesRead)
                {
                    buffer = new byte[totalBytesRead];
                    Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
                }
                return buffer;
            }
            finally
            {
                if (stream.CanSeek)
                {
                    stream.Position = originalPosition;
                }
            }
        }

        /// <summary>
        /// With no product, opens sFile on disk. With a product, extracts entry sFile from that
        /// product's non-temp vault using the current vault key into a MemoryStream rewound to its
        /// start. Any exception, such as a missing vault, a missing entry or a wrong password,
        /// returns null, and the caller must dispose a non-null result.
        /// </summary>
        public static Stream OpenFile(string sFile, string sProduct = "", string vaultPath = null)
        {
            Stream str = null;
            try
            {
                if (string.IsNullOrEmpty(sProduct))
                {
                    str = File.OpenRead(sFile);
                }
                else
                {
                    string sVaultFile = GetVaultFileName(sProduct, vaultPath);
                    str = new MemoryStream();
                    using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(sVaultFile))
                    {
                        zip[sFile].ExtractWithPassword(str, s_sVaultKey);
                    }

                    str.Seek(0, System.IO.SeekOrigin.Begin);
                }

            }
            catch (Exception )
            {
                str = null;
            }

            return str;
        }

        /// <summary>
        /// Writes the text s as entry sFile in the product's temp vault. The temp vault is created
        /// when absent and deleted and recreated when it cannot be read. UpdateEntry replaces any
        /// existing entry of the same name. Null text, an empty product or any exception returns
        /// false, and exceptions are logged.
        /// </summary>
        public static bool SaveTextToVault(string s, string sFile, string sProduct)
        {
            if (s == null || string.IsNullOrEmpty(sProduct))
            {
                return false;
            }
            string sError = string.Empty;
            try
            {
                string sTempFile = GetTempVaultFileName(sProduct);
                bool hasTemp = File.Exists(sTempFile);
                Ionic.Zip.ZipFile zip = null;
                if (!hasTemp)
                {
                    zip = new Ionic.Zip.ZipFile(sTempFile);
                }
                else
                {
                    try
                    {
                        zip = Ionic.Zip.ZipFile.Read(sTempFile);
                    }
                    catch (Exception)
                    {
                    }
                    if (zip == null)
                    {
                        FileDeleteSafe(sTempFile);
                        zip = new Ionic.Zip.ZipFile(sTempFile);
                        if (zip == null)
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("Unable to create vault file (").Append(sFile).Append(") for product (").Append(sProduct).Append(").");
                            sError = sb.ToString();
                        }
                    }
                }

                if (zip != null)
                {
                    // The password has to be set before UpdateEntry so that the new entry is
                    // encrypted with the current vault key.
                    zip.Password = s_sVaultKey;
                    zip.UpdateEntry(sFile, s);
                    zip.Save();
                    zip.Dispose();
                }
            }
            catch (Exception err)
            {
                sError = err.ToString();
            }

            if (!string.IsNullOrEmpty(sError))
            {
                fg_log.AddError("SaveTextFile", sError);
                return false;
            }
            return true;
        }

        /// <summary>
        /// With no product, copies str from its current position to the disk path sFile, creating
        /// parent directories and overwriting any existing file. With a product, it forwards to
        /// SaveFileToTempVault, which adds the data to zf. A null stream or an empty path returns
        /// false; fileStreams collects streams that must stay open until zf is saved.
        /// </summary>
        public static bool SaveStreamToFile(Stream str, string sFile, Ionic.Zip.ZipFile zf, List<MemoryStream> fileStreams, string sProduct = "")
        {
            if (str == null || string.IsNullOrEmpty(sFile))
            {
                return false;
            }

            if (string.IsNullOrEmpty(sProduct))
            {
                string sError = string.Empty;
                try
                {
                    new FileInfo(sFile).Directory.Create();

                    byte[] bytes = new byte[4096];
                    int numBytesRead;

                    using (Stream output = File.Create(sFile))
                    {
                        while ((numBytesRead = str.Read(bytes, 0, bytes.Length)) != 0)
                        {
                            output.Write(bytes, 0, numBytesRead);
                        }
                    }
                }
                catch (Exception err)
                {
                    sError = err.ToString();
                }

                if (!string.IsNullOrEmpty(sError))
                {
                    fg_log.AddError("SaveFile", sError);
                    return false;
                }
                return true;
            }

            return SaveFileToTempVault(str, sFile, sProduct, zf, fileStreams);
        }

        /// <summary>
        /// Copies the native bytes into a managed array for the byte[] overload and times the work.
        /// PerfTimer.Instance is null until a PerfTimer component has run Awake.
        /// </summary>
        public static bool UnzipProduct(fg_product product, NativeArray<byte> productZip)
        {
            PerfTimer.Instance.StartTimer($"UnzipProduct-{product.name}", true);

            byte[] productBytes = new byte[productZip.Length];
            productZip.CopyTo(productBytes);

            bool retVal = UnzipProduct(product, productBytes);

            PerfTimer.Instance.StopTimer($"UnzipProduct-{product.name}");
            return retVal;
        }

        /// <summary>
        /// Opens or creates the product's temp vault as zf, extracts each non-empty entry of the
        /// downloaded archive into memory, and routes it through UnzipProductFileEntry. An
        /// exception from one entry is logged and remembered, and the loop moves on to the next
        /// entry. Only such exceptions make the method return false; a false result from
        /// UnzipProductFileEntry does not.
        /// </summary>
        public static bool UnzipProduct(fg_product product, byte[] productZip)
        {
            string sError = "";
            List<MemoryStream> fileStreams = new List<MemoryStream>();
            using (MemoryStream msParent = new MemoryStream(productZip))
            {
                string sTempFile = GetTempVaultFileName(product.name);
                bool hasTemp = File.Exists(sTempFile);
                Ionic.Zip.ZipFile zf = null;
                if (!hasTemp)
                {
                    zf = new Ionic.Zip.ZipFile(sTempFile);
                }
                else
                {
                    try
                    {
                        zf = Ionic.Zip.ZipFile.Read(sTempFile);
                    }
                    catch (Exception)
                    {
                    }
                    if (zf == null)
                    {
                        FileDeleteSafe(sTempFile);
                        zf = new Ionic.Zip.ZipFile(sTempFile);
                        if (zf == null)
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("Unable to create vault file for product (").Append(product.name).Append(").");
                            fg_log.AddError("UnzipProduct", sb.ToString(), false);
                        }
                    }
                }

                // These settings apply to entries added afterwards: each entry is encrypted with
                // weak PKZIP encryption under the vault key and stored with compression method
                // None.
                zf.Password = s_sVaultKey;
                zf.Encryption = Ionic.Zip.EncryptionAlgorithm.PkzipWeak;
                zf.CompressionLevel = CompressionLevel.BestSpeed;
                zf.CompressionMethod = CompressionMethod.None;

                using (Ionic.Zip.ZipFile zipParent = Ionic.Zip.ZipFile.Read(msParent))
                {
                    foreach (Ionic.Zip.ZipEntry e in zipParent.Entries)
                    {
                        if (e.UncompressedSize > 0)
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                try
                                {
                                    e.Extract(ms);
                                    ms.Seek(0, SeekOrigin.Begin);

                                    // The fg_file only carries the entry name into
                                    // UnzipProductFileEntry.
                                    fg_file file = new fg_file("", 0ul);
                                    file.name = e.FileName;
                                    UnzipProductFileEntry(product, file, ms, zf, fileStreams);
                                }
                                catch (Exception err)
                                {
                                    fg_log.AddError("UnzipProduct", e.FileName + " - " + err.ToString(), false);
                                    sError = err.ToString();
                                }
                            }
                        }
                        // Stops early once the updater is no longer in progress. Entries already
                        // added are still written by zf.Save below.
                        if (!fg_updater.IsInProgress())
                        {
                            break;
                        }
                    }
                }

                // Save must come before the fileStreams are disposed, because the added entries
                // are read from those streams while saving.
                zf.Save();
                foreach (MemoryStream ms in fileStreams)
                {
                    ms.Dispose();
                    ms.Close();
                }
                fileStreams.Clear();
                zf.Dispose();
            }

            if (!string.IsNullOrEmpty(sError))
            {
                fg_log.AddError("UnzipToFolder", sError);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Routes one extracted file. For a vault product, a file under one of the vault folders is
        /// added to zf once per name, and product.TempVaultFiles records the name so that a
        /// repeated name is skipped. Every other file is written to disk under
        /// product.GetDirectory() and recorded as an install entry. Returns false when the file
        /// cannot be saved.
        /// </summary>
        public static bool UnzipProductFileEntry(fg_product product, fg_file file, MemoryStream ms, Ionic.Zip.ZipFile zf, List<MemoryStream> fileStreams)
        {
            UnityEngine.Debug.Log($"FileManager.UnzipProductFileEntry(): product.IsVault={product.IsVault}, product.name={product.name}, file.name={file.name}");
            if (product.IsVault && IsVaultFilePath(file.name)) // vault files
            {
                UnityEngine.Debug.Log($"product.IsVault && FileManager.IsVaultFilePath(file.name) == true");
                if (!product.TempVaultFiles.ContainsKey(file.name))
                {
                    // A copy is taken because the caller disposes ms when its using block ends,
                    // while zf reads the added stream later, during Save.
                    MemoryStream vaultStream = new MemoryStream(ms.ToArray());
                    fileStreams.Add(vaultStream);

                    if (SaveStreamToFile(vaultStream, file.name, zf, fileStreams, product.name))
                    {
                        product.TempVaultFiles[file.name] = true;
                    }
                    else
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("HandleFile: Unable to save file (").Append(file.name)
                            .Append(") in product (").Append(product.name)
                            .Append(") to content vault.");
                        fg_log.AddMessage(sb.ToString());
                        return false;
                    }
                }
            }
            else
            {
                // non-vault files
                UnityEngine.Debug.Log($"product.IsVault && FileManager.IsVaultFilePath(file.name) == false");
                string sFile = System.IO.Path.Combine(product.GetDirectory(), file.name);

                // Both paths are resolved to full paths and checked with Utils.IsPathInFolder.
                // Because of the short-circuit &&, SaveStreamToFile runs only when that check
                // passes. It is called without a product, so the file is written to disk.
                if (Utils.IsPathInFolder(Path.GetFullPath(sFile), Path.GetFullPath(product.GetDirectory())) && SaveStreamToFile(ms, sFile, zf, fileStreams))
                {
                    fg_log.AddInstallEntry(sFile);
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("HandleFile: Unable to save file (").Append(file.name).Append(")");
                    fg_log.AddMessage(sb.ToString());
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Extracts every non-empty entry of zipPath to destFolder on disk, skipping entries with
        /// package extensions. A failed entry sets s_lastError and extraction continues, so the
        /// message reflects the last failure, while an exception ends the loop. An empty source
        /// file counts as a failure. The FileStream is opened before the try block, so a missing
        /// zipPath throws to the caller.
        /// </summary>
        public static bool UnzipToFolder(string zipPath, string destFolder)
        {
            PerfTimer.Instance.StartTimer($"UnzipToFolder-{zipPath}", true);
            s_lastError = "";
            FileStream src = new FileStream(zipPath, FileMode.Open);
            try
            {
                if (src.Length > 0)
                {
                    using (Ionic.Zip.ZipFile zipParent = Ionic.Zip.ZipFile.Read(src))
                    {
                        foreach (Ionic.Zip.ZipEntry e in zipParent.Entries)
                        {
                            if (e.UncompressedSize > 0 && !IsVaultExplodeFile(e.FileName))
                            {
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    e.Extract(ms);
                                    ms.Seek(0, SeekOrigin.Begin);

                                    List<MemoryStream> fileStreams = new List<MemoryStream>();
                                    string sFile = Path.Combine(destFolder, e.FileName);
                                    // A null zf and no product make SaveStreamToFile write
                                    // straight to disk; the path check runs first because of the
                                    // short-circuit ||.
                                    if (!Utils.IsPathInFolder(Path.GetFullPath(sFile), Path.GetFullPath(destFolder)) || !SaveStreamToFile(ms, sFile, null, fileStreams))
                                    {
                                        s_lastError = "Unable to save file (" + e.FileName + ")";
                                    }
                                    foreach (MemoryStream stream in fileStreams)
                                    {
                                        stream.Dispose();
                                        stream.Close();
                                    }
                                }
                                // The cancellation check runs only after entries that were
                                // actually extracted; skipped entries do not reach it.
                                if (!fg_updater.IsInProgress())
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    s_lastError = zipPath + " contains no data.";
                    fg_log.AddError("UnzipToFolder", s_lastError, false);
                }
            }
            catch (Exception e)
            {
                s_lastError = e.ToString();
                fg_log.AddError("UnzipToFolder", s_lastError, false);
            }

            src.Dispose();
            src.Close();
            PerfTimer.Instance.StopTimer($"UnzipToFolder-{zipPath}");
            return string.IsNullOrEmpty(s_lastError);
        }

        /// <summary>
        /// Creates the nine standard folders under DataChannelPath. The &amp;&amp; chain stops at
        /// the first failure, so the result is true only when every folder was created.
        /// </summary>
        public static bool CreateInstallFolders()
        {
            return FileManager.DirectoryCreateWithSecurity(Path.Combine(fg_settings.Instance.DataChannelPath, "cache"))
                && FileManager.DirectoryCreateWithSecurity(Path.Combine(fg_settings.Instance.DataChannelPath, "campaigns"))
                && FileManager.DirectoryCreateWithSecurity(Path.Combine(fg_settings.Instance.DataChannelPath, "docs"))
                && FileManager.DirectoryCreateWithSecurity(Path.Combine(fg_settings.Instance.DataChannelPath, "extensions"))
                && FileManager.DirectoryCreateWithSecurity(Path.Combine(fg_settings.Instance.DataChannelPath, "images"))
                && FileManager.DirectoryCreateWithSecurity(Path.Combine(fg_settings.Instance.DataChannelPath, "modules"))
                && FileManager.DirectoryCreateWithSecurity(Path.Combine(fg_settings.Instance.DataChannelPath, "portraits"))
                && FileManager.DirectoryCreateWithSecurity(Path.Combine(fg_settings.Instance.DataChannelPath, "tokens"))
                && FileManager.DirectoryCreateWithSecurity(Path.Combine(fg_settings.Instance.DataChannelPath, "utilities"));
        }

        /// <summary>
        /// Files that are not packages go straight to SaveFileToTempVaultHelper. A package is
        /// itself read as a zip, and each of its non-empty entries that is not a nested package is
        /// added under the package's exploded prefix; for example, entry "db.xml" of
        /// "modules/foo.mod" becomes "modules/foo/db.xml". Entry streams are added to fileStreams
        /// so that they stay open until zf is saved. A failed entry is logged and the loop
        /// continues, and any failure makes the result false.
        /// </summary>
        static bool SaveFileToTempVault(Stream str, string sFile, string sProduct, Ionic.Zip.ZipFile zf, List<MemoryStream> fileStreams)
        {
            if (IsVaultExplodeFile(sFile))
            {
                string sBase = GetVaultExplodePath(sFile);
                string sError = string.Empty;

                try
                {
                    using (Ionic.Zip.ZipFile zipParent = Ionic.Zip.ZipFile.Read(str))
                    {
                        foreach (Ionic.Zip.ZipEntry e in zipParent.Entries)
                        {
                            if (e.UncompressedSize > 0 && !IsVaultExplodeFile(e.FileName))
                            {
                                MemoryStream ms = new MemoryStream();
                                fileStreams.Add(ms);

                                e.Extract(ms);
                                ms.Seek(0, SeekOrigin.Begin);

                                if (!SaveStreamToFile(ms, sBase + e.FileName, zf, fileStreams, sProduct))
                                {
                                    fg_log.AddError("SaveFileToTempVault", "Error saving file " + sBase + e.FileName, false);
                                    sError = "Error saving file " + sBase + e.FileName;
                                }
                                if (!fg_updater.IsInProgress())
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    sError = err.ToString();
                }

                if (!string.IsNullOrEmpty(sError))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Unable to save read vault file (").Append(sFile).Append(") for product (").Append(sProduct).Append(").");
                    fg_log.AddError("SaveToVault", sb.ToString());
                    return false;
                }
                return true;
            }

            return SaveFileToTempVaultHelper(str, sFile, sProduct, zf);
        }

        /// <summary>
        /// Adds str as entry sFile to zf, which reads the stream when it is saved. A null zf
        /// returns true without storing anything. AddEntry throws when an entry of that name
        /// already exists, and that case is logged and returns false.
        /// </summary>
        static bool SaveFileToTempVaultHelper(Stream str, string sFile, string sProduct, Ionic.Zip.ZipFile zf)
        {
            string sError = string.Empty;
            if (zf != null)
            {
                try
                {
                    zf.AddEntry(sFile, str);
                }
                catch (Exception err)
                {
                    sError = err.ToString();
                }

                if (!string.IsNullOrEmpty(sError))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Unable to save vault file (").Append(sFile).Append(") for product (").Append(sProduct).AppendLine(").").AppendLine(sError);
                    sError = sb.ToString();
                }
            }

            if (!string.IsNullOrEmpty(sError))
            {
                fg_log.AddError("SaveToVault", sError, true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// For products whose location is Data, deletes each manifest file beneath channelPath.
        /// Then, unless deleteVaultFile is false, it deletes the product's vault at
        /// channelPath/vault/&lt;name&gt;.dat. Each deletion is logged whether or not
        /// FileDeleteSafe succeeded, and a null manifest is logged and the method returns.
        /// </summary>
        public static void Uninstall(fg_product_manifest manifest, string channelPath, bool deleteVaultFile = true)
        {
            UnityEngine.Debug.Log("FileManager.Uninstall() from channelPath: " + channelPath);

            if (manifest == null)
            {
                UnityEngine.Debug.LogError("manifest is null");
                return;
            }

            if (manifest.Location == fg_product.ProductLocation.Data)
            {
                UnityEngine.Debug.Log($"manifest.files.files.Length {manifest.files.files.Length}");
                for (var i = 0; i < manifest.files.files.Length; i++)
                {
                    string fileToDelete = System.IO.Path.Combine(channelPath, manifest.files.files[i].name.Replace("\\", "/"));
                    FileDeleteSafe(fileToDelete);
                    fg_log.AddMessage("Deleted " + fileToDelete, false);
                }
            }

            if (deleteVaultFile)
            {
                string fileToDelete = System.IO.Path.Combine(channelPath, "vault", $"{manifest.name}.dat");
                FileDeleteSafe(fileToDelete);
                fg_log.AddMessage("Deleted " + fileToDelete, false);
            }
        }
    }
}
