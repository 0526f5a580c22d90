/*
 * Describes installable products and their manifests, and decides whether each product needs an
 * update. fg_product carries the listing fields plus the new manifest text (sManifest) and its
 * parsed form (manifest). ProcessPackageFiles compares that text's hash with the manifest.json
 * stored in the product's vault, checks that every listed file exists, and records the outcome in
 * two private flags. FinalizePackage reads those flags afterwards, so it must run after
 * ProcessPackageFiles on the same instance. CompareTo defines a sort order for products.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using ElviLor.Unity.Updater.Control;
using Ionic.Zip;
using TMPro;

namespace ElviLor.Unity.Updater.Data
{
	[Serializable]
	public class fg_products_list
	{
		public fg_product[] products;
	}

	[Serializable]
	public class fg_product_manifest
	{
		public string name;
		public int productID;
		public int location;
		public string hash;
		public fg_files files;
		public int[] buildNums;

		/// <summary>
		/// Casts the stored int directly, so 0, 1 and 2 map to Application, Data and Vault; any
		/// other int gives an unnamed enum value.
		/// </summary>
		public fg_product.ProductLocation Location { get { return (fg_product.ProductLocation)location; } }
	}

	[Serializable]
	public class fg_product : IComparable
	{
		public string 	id 					= "";
		public string 	name 				= "";
		public string 	type 				= "";
		/// <summary>
		/// Kept as a string and parsed by the Location property, so "2" means Vault.
		/// </summary>
		public string	location 			= "0";
		public bool 	isPublic 			= false;
		public bool		isPurchase 			= false;
		public ulong 	size 				= 0;
		public int[] 	buildNums 			= new int[0];
		public string	sManifest			= string.Empty;
		public fg_product_manifest manifest;
		public string manifestHash;

		public Dictionary<string, string> 	iFileHashes				= new Dictionary<string, string>();
		private Dictionary<string, string> 	iVaultManifestFileHashes = new Dictionary<string, string>();
		/// <summary>
		/// Each of these properties recreates its backing dictionary when the field is null, so
		/// callers never receive null.
		/// </summary>
		public Dictionary<string, string> 	VaultManifestFileHashes
		{
			get 
			{
				if (iVaultManifestFileHashes == null)
				{
					iVaultManifestFileHashes = new Dictionary<string, string>();
				}
				return iVaultManifestFileHashes;
			}
		}

		private Dictionary<string, bool> iVaultManifestFiles = new Dictionary<string, bool>();
		public Dictionary<string, bool> 	VaultManifestFiles		
		{
			get 
			{
				if (iVaultManifestFiles == null)
				{
					iVaultManifestFiles = new Dictionary<string, bool>();
				}
				return iVaultManifestFiles;
			}
		}

		private Dictionary<string, bool> iTempVaultFiles = new Dictionary<string, bool>();
		public Dictionary<string, bool> 	TempVaultFiles			
		{
			get 
			{
				if (iTempVaultFiles == null)
				{
					iTempVaultFiles = new Dictionary<string, bool>();
				}
				return iTempVaultFiles;
			}
		}

		/// <summary>
		/// Sum of manifest file sizes counted by ProcessPackageFiles; it stops growing at the first
		/// missing file.
		/// </summary>
		public ulong totalSize = 0;
		public ulong transferedSize = 0;


		public enum ProductLocation
		{
			Application,
			Data,
			Vault
		}



		public fg_product (string id = "", string name = "", string type = "", bool isPublic = false, bool isPurchase = false)
		{
			this.id = id;
			this.name = name;
			this.type = type;
			this.isPublic = isPublic;
			this.isPurchase = isPurchase;
		}

		public bool IsVault
		{
			get
			{
				return (Location == ProductLocation.Vault);
			}
		}

		public ProductLocation Location
		{
			get
			{
				// int.TryParse leaves intLocation at 0 on failure, so an unparsable value like
				// "abc" logs an error and yields Application, while "1" yields Data.
				int intLocation = 0;
				if (!int.TryParse(location, out intLocation))
				{
					string sMessage = "Tried to parse location but failed: '"+location+"'";
					fg_log.AddError("fg_product.Location", sMessage, true);
				}
				return (ProductLocation)intLocation;
			}
		}


		public string GetDirectory()
		{
			// Data and Vault products share the data channel path; Application and any
			// out-of-range value such as "7" fall back to appPath.
			switch (Location)
			{
			case ProductLocation.Application:
				return fg_settings.Instance.appPath;
			case ProductLocation.Data:
			case ProductLocation.Vault:
				return fg_settings.Instance.DataChannelPath;
			}

			return fg_settings.Instance.appPath;
		}
		

		public void AddFileHash(string file, string hash)
		{
			if (iFileHashes == null)
			{
				iFileHashes = new Dictionary<string, string>();
			}

			// Dictionary.Add throws ArgumentException if the same file is added twice.
			iFileHashes.Add(file, hash);
		}

		/// <summary>
		/// Set by ProcessPackageFiles and read by FinalizePackage; both start false and keep their
		/// values between calls.
		/// </summary>
		bool vaultManifestExists = false;
		bool vaultManifestValid = false;

		public bool ProcessPackageFiles(bool ignoreVaultManifests)
		{
			vaultManifestExists = FileManager.FileExistsProductVault(name, "manifest.json");

			//process new manifest file
            fg_log.AddMessage("    Checking package version.");

			if (vaultManifestExists)
			{
                //Existing vault manifest exists.
                //Check it against the new manifest file to see if it is valid.

                Debug.LogWarning($"vaultManifestExists: {vaultManifestExists}");

				// Any exception in this block is swallowed, and vaultManifestValid keeps whatever
				// value it had, initially false, which sends the product down the update path
				// below.
				try
				{
					using (Stream fileStream = FileManager.OpenFile("manifest.json", name))
					{
						string existingManifestString = FileManager.GetStringFromStream(fileStream);
						// Trim removes byte-order marks and zero-width spaces from both ends, so a
						// file saved with a BOM hashes the same as identical text without one.
						existingManifestString = existingManifestString.Trim(new char[] { '\uFEFF', '\u200B' });

						string existingManifestHash = Utils.StringToHashHex(existingManifestString);
						string newManifestHash = Utils.StringToHashHex(sManifest);

						// Only the hashes of the saved and the new manifest text are compared, so
						// any difference, even in whitespace, counts as a new version.
						vaultManifestValid = (newManifestHash == existingManifestHash);
	                    
						Debug.LogWarning($"vaultManifestValid: {vaultManifestValid}");

						if (!vaultManifestValid)
						{
							Debug.Log($"existingManifestString: {existingManifestString}");
							Debug.Log($"sManifest: {sManifest}");
	                    }

						if (!vaultManifestValid)
						{
							// On a mismatch the old manifest is parsed to see whether the product
							// moved between Application, Data and Vault; if it did,
							// FileManager.Uninstall gets the old manifest and the data channel
							// path before the new manifest is saved.
							fg_product_manifest existingManifest = JsonUtility.FromJson<fg_product_manifest>(existingManifestString);

							Debug.Log($"existingManifest.Location={existingManifest.Location}, manifest.Location={manifest.Location}");

	                        //Is this the same product with the wrong install type? (Application/Data/Vault)
	                        if (existingManifest.Location != this.manifest.Location)
							{
								//If so, uninstall the feture.
								Debug.LogWarning($"Product install location changed from {existingManifest.Location} to {this.manifest.Location}!");
								FileManager.Uninstall(existingManifest, fg_settings.Instance.DataChannelPath, false);
							}
						}
					}
				}
				catch
				{
				}
			}

			if (!vaultManifestValid)
			{
                fg_log.AddMessage("    New version found, updating.");
				// A missing or changed manifest always means an update: the temp vault file is
				// deleted, the new manifest is saved as the vault's manifest.json, and true is
				// returned without checking files.
				FileManager.FileDeleteSafe(FileManager.GetTempVaultFileName(name));

				// save the manifest file
				SaveManifestToVault();

				return true;
			}

            bool isIntegrityValid = true;
			totalSize = 0;
            fg_log.AddMessage("    Validating file integrity.");
            // With a matching manifest every listed file must exist, vault-path files of a vault
            // product inside the product vault and all others under GetDirectory(); the first
            // missing file ends the loop.
            foreach (fg_file file in this.manifest.files.files)
			{
				totalSize += file.size;
				if (this.IsVault && FileManager.IsVaultFilePath(file.name))
				{
					if (!FileManager.FileExistsProductVault(name, file.name))
					{
						fg_log.AddError("ProcessPackageFile", "Could not find existing vault file  "+file.name, false);
						isIntegrityValid = false;
						break;
					}
				}
				else
				{
					if (!File.Exists(Path.Combine(this.GetDirectory(), file.name)))
					{
						isIntegrityValid = false;
						break;
					}
				}
			}

			if (!isIntegrityValid)
			{
				fg_log.AddMessage("    Files missing on client, updating.");
			}
			else
			{
                fg_log.AddMessage("    File integrity verified.");
            }

			// vaultManifestValid is always true at this point, so this returns true exactly when a
			// file was missing.
			return ((!isIntegrityValid) || (!vaultManifestValid));
		}

		public void FinalizePackage()
		{
			// Runs when the manifest was new or absent: the old vault file is deleted first, then
			// the temp vault file, if present, is moved into its place and logged as an install
			// entry.
			if (!vaultManifestValid || !vaultManifestExists)
			{
				FileManager.FileDeleteSafe(FileManager.GetVaultFileName(name));

				string sTempVaultFileName = FileManager.GetTempVaultFileName(name);

				if (File.Exists(sTempVaultFileName))
				{
					FileManager.FileMoveSafe(sTempVaultFileName, FileManager.GetVaultFileName(name));

					fg_log.AddInstallEntry(FileManager.GetVaultFileName(name));
				}
			}
		}


		public bool DoesManifestFileHashMatch(string sName)
		{

			if (iVaultManifestFileHashes == null)
			{
				iVaultManifestFileHashes = new Dictionary<string, string>();
			}

			// Returns false when either the local hash or the vault manifest hash is missing;
			// otherwise plain string equality decides.
			if (!iVaultManifestFileHashes.ContainsKey(sName) || !iFileHashes.ContainsKey(sName)) { return false; }



			return iFileHashes[sName] == iVaultManifestFileHashes[sName];
		}

		public void SaveManifestToVault()
		{
			FileManager.SaveTextToVault(sManifest, "manifest.json", name);
		}



		public string GetFileHash(string sFile)
		{
			string sHash = string.Empty;
			Stream fileStream = null;

			// Vault-path files of a vault product are opened through the product vault by product
			// name; others by full path under GetDirectory() with an empty product name. A null
			// stream gives an empty hash.
			if (IsVault && FileManager.IsVaultFilePath(sFile) ) 
			{
				fileStream = FileManager.OpenFile(sFile, name);
			}
			else
			{
				fileStream = FileManager.OpenFile(Path.Combine(GetDirectory(), sFile), "");
			}

			if (fileStream != null)
			{
				sHash = Utils.StreamToHashHex(fileStream);
				fileStream.Close();
            }

			return sHash;
		}

		public override string ToString()
		{
			return "Product{ id=" + id + " name=" + name + " type=" + type + " public=" + isPublic.ToString();
		}

		/// <summary>
		/// Orders ElviLorUpdater first, then ElviLor, then the types EXAMPLE, PRODUCT, PURCHASE and
		/// anything else, breaking ties within a group by name. For a PURCHASE named "A" against a
		/// PRODUCT named "B", the PRODUCT rule returns 1, so the purchase sorts after. An argument
		/// that is not an fg_product throws InvalidCastException.
		/// </summary>
		public int CompareTo(object obj)
		{
			fg_product p2 = (fg_product)obj;

			if (name == "ElviLorUpdater") { return -1; }
			if (p2.name == "ElviLorUpdater") { return 1; }

			if (name == "ElviLor") { return -1; }
			if (p2.name == "ElviLor") { return 1; }

			if (type == "EXAMPLE" && p2.type == "EXAMPLE")
			{
				return this.name.CompareTo(p2.name);
			}
			else if (type == "EXAMPLE") { return -1; }
			else if (p2.type == "EXAMPLE") { return 1; }


			if (type == "PRODUCT" && p2.type == "PRODUCT")
			{
				return this.name.CompareTo(p2.name);
			}
			else if (type == "PRODUCT") { return -1; }
			else if (p2.type == "PRODUCT") { return 1; }

			if (type == "PURCHASE" && p2.type == "PURCHASE")
			{
				return this.name.CompareTo(p2.name);
			}
			else if (type == "PURCHASE") { return -1; }
			else if (p2.type == "PURCHASE") { return 1; }
			return this.name.CompareTo(p2.name);
		}
	}
}
