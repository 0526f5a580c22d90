/*
 * Runs one update pass over a set of downloadable packages as a Unity singleton component, and
 * also handles startup, uninstall and replacing the updater's own executable. UpdateFromWeb starts
 * a chain of asynchronous requests: products, then examples on a first install, then purchases,
 * then workshop subscriptions. Each handler adds to the shared products list and marks names in
 * s_iPackageSet before it calls the next step. GetNextPackage then works through the list from its
 * head: it fetches each package's manifest and downloads and unpacks changed packages, and the
 * NextPackage coroutine removes and counts the head before looping. UpdateComplete or CancelUpdate
 * prune the vault against s_iPackageSet, log totals and reset state, and registered listeners
 * receive progress, completion and UI requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using UnityEngine;
using ElviLor.Unity.Updater.Data;

namespace ElviLor.Unity.Updater.Control
{
    public class fg_updater : MonoSingleton<fg_updater>
    {
        /// <summary>
        /// Only GetCookie builds its request on this host; every other request in this class is
        /// built on FG_UPDATE_HOST_NEW.
        /// </summary>
        private const string FG_UPDATE_HOST = "https://patch.tabletop-updates.example/";
        public const string FG_UPDATE_HOST_NEW = "https://update.tabletop-updates.example/patch3/";
        private const string FG_SCRIPT_LOGIN = "fg_getusercookie.php";
        public const string FG_SCRIPT_GETCHANNELS = "fg_getChannels.php";
        private const string FG_SCRIPT_GETPRODUCTS = "fg_getproducts2.php";
        private const string FG_SCRIPT_GETEXAMPLES = "fg_getexamples2.php";
        private const string FG_SCRIPT_GETPURCHASES = "fg_getpurchases2.php";
        private const string FG_SCRIPT_GETMANIFEST = "fg_getmanifest.php";
        private const string FG_SCRIPT_GETPURCHASEMANIFEST = "fg_getpurchasemanifest.php";
        private const string FG_SCRIPT_GETFILE = "fg_getfile.php";
        private const string FG_SCRIPT_GETFILESIZE = "fg_getfilesize.php";
        private const string FG_SCRIPT_GETPURCHASEFILE = "fg_getpurchasefile.php";
        /// <summary>
        /// These relative paths are appended to FG_UPDATE_HOST_NEW in the same way as the script
        /// names above, and are used only for packages handled as workshop subscriptions.
        /// </summary>
        private const string FG_SCRIPT_GET_WORKSHOP_SUBSCRIPTIONS = "v2/get-forge-subscriptions";
        private const string FG_SCRIPT_GET_WORKSHOP_SUBSCRIPTION_MANIFEST = "v2/get-forge-subscription-manifest";
        private const string FG_SCRIPT_GET_WORKSHOP_FILE = "v2/get-forge-file";
        public const string FG_SHORTCUT_NAME = "ElviLor Unity";
        public const string FG_SHORTCUT_DESC = "ElviLor Unity";
        public const string FG_UPDATER_SHORTCUT_NAME = "ElviLor Unity Updater";
        public const string FG_UPDATER_SHORTCUT_DESC = "ElviLor Unity Updater";
        public const string FG_EXE_NAME = "ElviLor.exe";
        /// <summary>
        /// InstallPackage copies this file from the unpacked updater folder to the app path, and
        /// OnApplicationQuit later launches the copy at the app path.
        /// </summary>
        public const string FG_UPDATER_EXE_NAME = "ElviLorUpdater.exe";

        /// <summary>
        /// Awake copies both values into Unity's frame settings, and as public fields they can be
        /// set per scene in the Inspector. While vSyncCount is nonzero, Unity paces frames by
        /// vertical sync and ignores targetFrameRate on standalone builds.
        /// </summary>
        public int setting_targetFPS = 10;
        public int setting_vSync = 3;

        /// <summary>
        /// Records which request the update chain is waiting on. IsInProgress counts every value
        /// except PP_NONE, PP_DONE and PP_ERROR as busy.
        /// </summary>
        private enum Phase
        {
            PP_NONE,
            PP_GETPRODUCTS,
            PP_GETEXAMPLES,
            PP_GETPURCHASES,
            PP_GET_WORKSHOP_SUBSCRIPTIONS,
            PP_GETPACKAGE,
            PP_GETPACKAGEFILE,
            PP_DONE,
            /// <summary>
            /// Set only by HandlePackage, when a manifest response arrives and the product list is
            /// already empty.
            /// </summary>
            PP_ERROR,
        };
        private Phase phase;

        /// <summary>
        /// CheckSettings in this class sends only NoUsername and FirstTime. The other values are
        /// passed through NotifyListeners_ShowCheck by other callers.
        /// </summary>
        public enum UpdaterCheckType
        {
            FirstTime,
            NoUsername,
            NoLicenseKey,
            NoSteamLink,
        }

        /// <summary>
        /// Holds the category whose heading was last written to the log. GetNextPackage compares
        /// against it so that a heading such as "Updating Products" is printed once for each run of
        /// same-type packages, and the value "WORKSHOP" also selects the workshop manifest URL.
        /// </summary>
        private string curDLType = "";
        /// <summary>
        /// Stays null until GetNextPackage first sees a non-empty list, then holds that starting
        /// count for progress reports. UpdateFromWeb, UpdateComplete and CancelUpdate set it back
        /// to null.
        /// </summary>
        private int? productCount = null;
        /// <summary>
        /// Work queue for one update pass. Index 0 is the package currently being checked, the
        /// fetch handlers append to it, and only NextPackage removes entries from the head.
        /// </summary>
        private List<fg_product> products = new List<fg_product>();
        /// <summary>
        /// Set by CheckCanLaunchGame from whether UnityPlayer.dll exists in the app path.
        /// OnGetProductsComplete treats a false value as a first install.
        /// </summary>
        public bool CanLaunchGame { get; private set; }

        /// <summary>
        /// Holds only the first command-line argument after the program path, trimmed. Start
        /// switches on it, UpdateComplete launches the game for "-c", and OnApplicationQuit passes
        /// it on to the relaunched updater.
        /// </summary>
        public static string commandArgs;

        /// <summary>
        /// Set when products arrive while the game cannot be launched. UpdateComplete then asks the
        /// listeners to launch the game.
        /// </summary>
        private bool firstTimeRun = false;
        /// <summary>
        /// When true, HandleProducts leaves the "ElviLorUpdater" package out of the queue.
        /// UpdateComplete and CancelUpdate clear it.
        /// </summary>
        private bool skipUpdater = false;
        /// <summary>
        /// Stored by RequestCancel and invoked by CancelUpdate before listeners hear that the
        /// update completed as cancelled.
        /// </summary>
        private System.Action cancelCallback;

        /// <summary>
        /// Reports true from the moment GetProducts sets its phase until UpdateComplete or
        /// CancelUpdate resets the phase to PP_DONE.
        /// </summary>
        public static bool IsInProgress()
        {
            return Instance?.phase != Phase.PP_NONE && Instance?.phase != Phase.PP_DONE && Instance?.phase != Phase.PP_ERROR;
        }

        /// <summary>
        /// Downloader listeners receive progress, per-file completion and end-of-update events,
        /// while updater listeners receive UI requests such as settings, tutorial, uninstall and
        /// launch.
        /// </summary>
        private List<fg_interface_downloader> listeners = new List<fg_interface_downloader>();
        private List<fg_interface_updater> updaterListeners = new List<fg_interface_updater>();

        /// <summary>
        /// List.Add does not reject duplicates, so a listener registered twice is notified twice,
        /// and each Unregister call removes only one occurrence.
        /// </summary>
        public void RegisterListener(fg_interface_updater listener)
        {
            updaterListeners.Add(listener);
        }

        public void UnregisterListener(fg_interface_updater listener)
        {
            updaterListeners.Remove(listener);
        }

        public void RegisterListener(fg_interface_downloader listener)
        {
            listeners.Add(listener);
        }

        public void UnregisterListener(fg_interface_downloader listener)
        {
            listeners.Remove(listener);
        }

        /// <summary>
        /// Builds a new dictionary on every call, so callers such as GetNextPackage and
        /// DownloadPackage can add "productid" without affecting other requests. The license hash
        /// falls back to "UNREG" when the setting is null or empty.
        /// </summary>
        private Dictionary<string, string> GetStandardFormData()
        {
            string licenseHash = "UNREG";

            if (!string.IsNullOrEmpty(fg_settings.Instance.licenseHash))
            {
                licenseHash = fg_settings.Instance.licenseHash;
            }

            Dictionary<string, string> formData = new Dictionary<string, string>();
            formData.Add("channelName", fg_settings.Instance.DataChannel);
            formData.Add("licensehash", licenseHash);
            formData.Add("user", fg_settings.Instance.username);
            formData.Add("cookie", fg_settings.Instance.passwordHash);

            formData.Add("architecture", "FGU_WIN");

            // The debug field is added only when debugMode is on. Otherwise it is absent from the
            // request rather than sent as "0".
            if (fg_settings.Instance.debugMode)
            {
                formData.Add("debug", "1");
            }

            return formData;
        }

        /// <summary>
        /// Sends only user and pwhash, without the standard form fields, and passes the response
        /// text cast to a string together with the error flag straight to the caller.
        /// </summary>
        public void GetCookie(string user, string hash, System.Action<string, bool> cookieCallback)
        {
            string getCookieScriptPath = FG_UPDATE_HOST + FG_SCRIPT_LOGIN;

            Dictionary<string, string> formdata = new Dictionary<string, string>();
            formdata.Add("user", user);
            formdata.Add("pwhash", hash);

            fg_downloader.Instance.Download(getCookieScriptPath, formdata, (response, error) => cookieCallback((string)response, error));
        }

        /// <summary>
        /// Stops unzip work, downloads and pending timed callbacks, including any 10-second retry,
        /// before CancelUpdate clears the queue. This keeps a late handler from acting on a list
        /// that has already been emptied.
        /// </summary>
        public void RequestCancel(System.Action cancelCallback)
        {
            fg_async_unzip.Instance.Cancel();
            fg_downloader.Instance.Cancel();
            TimedCallbackHelper.Instance.Clear();

            this.cancelCallback = cancelCallback;

            CancelUpdate();
        }

        /// <summary>
        /// Clears the queue and the package set and disables ValidatePackages until purchases are
        /// fetched again. The counters and productCount are not touched here, so UpdateFromWeb
        /// resets them separately.
        /// </summary>
        private void Reset(Phase phase, bool bError = false)
        {
            this.phase = phase;
            products.Clear();

            s_iPackageSet.Clear();
            canValidatePackages = false;

        }

        private void CheckCanLaunchGame()
        {
            string unityPlayerPath = System.IO.Path.Combine(fg_settings.Instance.appPath, "UnityPlayer.dll");
            CanLaunchGame = File.Exists(unityPlayerPath);

            UnityEngine.Debug.Log("CAN LAUNCH GAME: " + CanLaunchGame.ToString() + " PATH : " + unityPlayerPath);
        }

        static bool s_bSelfUpdate = false;
        static bool s_bVaultSkip = false;
        /// <summary>
        /// Holds the success flag of the most recent product unzip. Each unzip overwrites it, so
        /// the last package unpacked decides whether UpdateComplete and CancelUpdate keep the
        /// content.dat files.
        /// </summary>
        static bool s_bProductFailureBypass = false;
        /// <summary>
        /// True when "ElviLor.dat.new" exists in the app path as the pass starts. It is passed to
        /// every ProcessPackageFiles call in this pass.
        /// </summary>
        static bool s_bIgnoreVaultManifests = false;

        /// <summary>
        /// Returns at once, before the log session and state are reset, when the username or
        /// password hash is empty. Otherwise it prepares folders, flags and counters and starts the
        /// request chain with GetProducts.
        /// </summary>
        public void UpdateFromWeb(bool doSkipUpdater = false)
        {
            skipUpdater = doSkipUpdater;

            FileManager.CreateInstallFolders();

            if (string.IsNullOrEmpty(fg_settings.Instance.username) || string.IsNullOrEmpty(fg_settings.Instance.passwordHash))
            {
                fg_log.AddMessage("Username or password must be entered in settings before you can update.", true);
                return;
            }

            fg_downloader.Instance.Reset();
            fg_log.ClearLog(!skipUpdater);
            fg_log.BeginLogSession(true);
            fg_log.AddMessage("Beginning Update", true);

            PerfTimer.Instance.StartTimer("FullUpdate");

            // Clears the product queue and package set that are left from any earlier pass, so
            // packages are neither checked twice nor kept in the vault by stale names.
            Reset(Phase.PP_NONE);

            fg_settings.ComputeLicenseHash();
            FileManager.InitVaultKey();

            // Makes sure the vault folder exists under the data channel path before any package
            // check opens vault files.
            if (!System.IO.Directory.Exists(System.IO.Path.Combine(  fg_settings.Instance.DataChannelPath, "vault")))
            {
                FileManager.DirectoryCreateWithSecurity(System.IO.Path.Combine(fg_settings.Instance.DataChannelPath, "vault"));
            }

            s_bVaultSkip = false;
            s_bSelfUpdate = false;
            s_bProductFailureBypass = false;
            s_bIgnoreVaultManifests = File.Exists(System.IO.Path.Combine(fg_settings.Instance.appPath, "ElviLor.dat.new"));

            NotifyListeners_UpdateStarted();
            NotifyListeners_ClearCheck();

            // productCount goes back to null so that the first GetNextPackage call of this pass
            // captures the new queue size.
            numUpToDate = 0;
            numUpdated = 0;
            numSkipped = 0;
            productCount = null;

            GetProducts();
        }

        /// <summary>
        /// Also used as the retry target when HandleProducts cannot parse a response.
        /// </summary>
        public void GetProducts()
        {
            string getProductsScriptPath = FG_UPDATE_HOST_NEW + FG_SCRIPT_GETPRODUCTS;

            phase = Phase.PP_GETPRODUCTS;
            fg_downloader.Instance.Download(getProductsScriptPath, GetStandardFormData(), HandleProducts);
            fg_log.AddMessage("Getting products...", true);
        }

        /// <summary>
        /// Ignores the error flag and relies on parsing instead. Malformed JSON makes JsonUtility
        /// throw, and the step is then retried after 10 seconds through TimedCallbackHelper, which
        /// RequestCancel can clear.
        /// </summary>
        private void HandleProducts(object response, bool error)
        {
            string jsonString = ((string)response);

            ElviLor.Unity.Updater.Data.fg_products_list results = null;
            try
            {
                results = JsonUtility.FromJson<ElviLor.Unity.Updater.Data.fg_products_list>(jsonString);
            }
            catch
            {
                fg_log.AddError("HandleProducts", "Could not parse products: " + jsonString, true);
                fg_log.AddMessage("Retrying in 10 seconds", true);
                TimedCallbackHelper.Instance.SetCallback(10f, () => GetProducts());
                return;
            }


            // Stores a hash of the raw response text. UpdateComplete and CancelUpdate later call
            // UpdateDownloadHashes.
            fg_settings.Instance.updateProductHash = Utils.StringToHashHex(jsonString);

            fg_log.AddMessage($"Found {results.products.Length} products", true);

            foreach (var product in results.products)
            {
                // The name is marked before the updater check, so a skipped updater package still
                // keeps its vault file during ValidatePackages.
                s_iPackageSet[product.name] = true;

                if (product.name == "ElviLorUpdater")
                {
                    if (!skipUpdater)
                    {
                        // The updater package goes to the front of the queue instead of the end,
                        // although GetPackages later sorts the whole list using fg_product's own
                        // ordering.
                        products.Insert(0, product);
                    }
                    else
                    {
                        fg_log.AddMessage("Skipping ElviLor Updater", true);
                    }
                    continue;
                }

                products.Add(product);
            }

            OnGetProductsComplete();
        }

        /// <summary>
        /// A missing UnityPlayer.dll counts as a first install, so examples are fetched before
        /// purchases and firstTimeRun is set. Otherwise the examples step is skipped.
        /// </summary>
        private void OnGetProductsComplete()
        {
            if (CanLaunchGame == false)
            {
                firstTimeRun = true;
                GetExamples();
            }
            else
            {
                GetPurchases();
            }
        }

        public void GetExamples()
        {
            string getExamplesScriptPath = FG_UPDATE_HOST_NEW + FG_SCRIPT_GETEXAMPLES;

            var formData = GetStandardFormData();

            phase = Phase.PP_GETEXAMPLES;
            fg_downloader.Instance.Download(getExamplesScriptPath, formData, HandleExamples);
            fg_log.AddMessage("Getting examples...", true);
        }

        /// <summary>
        /// Examples are only marked in s_iPackageSet so their vault files survive validation. They
        /// are not added to the download queue here.
        /// </summary>
        private void HandleExamples(object response, bool error)
        {
            string jsonString = ((string)response);

            ElviLor.Unity.Updater.Data.fg_products_list results = null;

            try
            {
                results = JsonUtility.FromJson<ElviLor.Unity.Updater.Data.fg_products_list>(jsonString);
            }
            catch
            {
                fg_log.AddError("HandleExamples", "Could not parse products: " + jsonString, true);
                fg_log.AddMessage("Retrying in 10 seconds", true);
                TimedCallbackHelper.Instance.SetCallback(10f, () => GetExamples());
                return;
            }

            fg_log.AddMessage($"Found {results.products.Length} examples", true);

            foreach (var product in results.products)
            {
                s_iPackageSet[product.name] = true;
            }

            GetPurchases();
        }

        /// <summary>
        /// Without credentials it skips straight to OnGetPurchasesComplete, so the chain still
        /// reaches the workshop step and package checks.
        /// </summary>
        public void GetPurchases()
        {
            if (string.IsNullOrEmpty(fg_settings.Instance.username) || string.IsNullOrEmpty(fg_settings.Instance.passwordHash))
            {
                fg_log.AddMessage("    Please add FG login in settings", true);
                fg_log.AddMessage("    to update FG store purchases", true);
                OnGetPurchasesComplete();
                return;
            }

            string getPurchasesScriptPath = FG_UPDATE_HOST_NEW + FG_SCRIPT_GETPURCHASES;

            phase = Phase.PP_GETPURCHASES;
            fg_downloader.Instance.Download(getPurchasesScriptPath, GetStandardFormData(), HandlePurchases);
            fg_log.AddMessage("Getting purchases...", true);
        }

        private void HandlePurchases(object response, bool error)
        {
            string jsonString = ((string)response);

            ElviLor.Unity.Updater.Data.fg_products_list results = null;

            try
            {
                results = JsonUtility.FromJson<ElviLor.Unity.Updater.Data.fg_products_list>(jsonString);
            }
            catch
            {
                fg_log.AddError("HandlePurchases", "Could not parse purchases: " + jsonString, true);
                fg_log.AddMessage("Retrying in 10 seconds", true);
                TimedCallbackHelper.Instance.SetCallback(10f, () => GetPurchases());
                return;
            }

            // Like the product hash, this is taken from the raw purchases response text.
            fg_settings.Instance.updatePurchaseHash = Utils.StringToHashHex(jsonString);

            if (results.products.Length > 0)
            {
                if (results.products.Length == 1)
                {
                    fg_log.AddMessage($"Found {results.products.Length} purchase", true);
                }
                else
                {
                    fg_log.AddMessage($"Found {results.products.Length} purchases", true);
                }

                foreach (var product in results.products)
                {
                    // Each purchase is both protected from vault pruning and queued for its own
                    // manifest check.
                    s_iPackageSet[product.name] = true;
                    products.Add(product);
                }
            }
            else
            {
                fg_log.AddMessage($"No purchases found", true);
            }

            OnGetPurchasesComplete();
        }

        private void OnGetPurchasesComplete()
        {
            // Set only here, after the product and purchase lists are complete. Before this point
            // ValidatePackages would treat every purchase as unknown and delete its vault file, so
            // a cancel during the earlier steps leaves the vault untouched.
            canValidatePackages = true;

            fg_log.AddMessage("Checking for Forge subscriptions...", true);
            GetWorkshopSubscriptions();
        }

        /// <summary>
        /// Mirrors GetPurchases: missing credentials skip straight to the completion step instead
        /// of stopping the chain.
        /// </summary>
        private void GetWorkshopSubscriptions()
        {
            if (string.IsNullOrEmpty(fg_settings.Instance.username) || string.IsNullOrEmpty(fg_settings.Instance.passwordHash))
            {
                fg_log.AddMessage("    Please add FG login in settings", true);
                fg_log.AddMessage("    to update FG store purchases", true);
                OnGetWorkshopSubscriptionsComplete();
                return;
            }

            string getWorkshopSubscriptionsScriptPath = FG_UPDATE_HOST_NEW + FG_SCRIPT_GET_WORKSHOP_SUBSCRIPTIONS;

            phase = Phase.PP_GET_WORKSHOP_SUBSCRIPTIONS;
            fg_downloader.Instance.Download(getWorkshopSubscriptionsScriptPath, GetStandardFormData(), HandleWorkshopSubscriptions);
            fg_log.AddMessage("Getting Forge subscriptions...", true);
        }

        private void HandleWorkshopSubscriptions(object response, bool error)
        {
            string jsonString = ((string)response);
            UnityEngine.Debug.Log(jsonString);

            ElviLor.Unity.Updater.Data.fg_products_list results = null;

            try
            {
                results = JsonUtility.FromJson<ElviLor.Unity.Updater.Data.fg_products_list>(jsonString);
            }
            catch
            {
                fg_log.AddError("HandleWorkshopSubscriptions", "Could not parse subscriptions: " + jsonString, true);
                fg_log.AddMessage("Retrying in 10 seconds", true);
                TimedCallbackHelper.Instance.SetCallback(10f, () => GetWorkshopSubscriptions());
                return;
            }

            if (results.products.Length > 0)
            {
                if (results.products.Length == 1)
                {
                    fg_log.AddMessage($"Found {results.products.Length} Forge subscription", true);
                }
                else
                {
                    fg_log.AddMessage($"Found {results.products.Length} Forge subscriptions", true);
                }

                foreach (var product in results.products)
                {
                    // The value is true only when location is "2". ValidatePackages checks only
                    // ContainsKey, though, so the vault file of any listed subscription survives
                    // whatever the value is.
                    s_iPackageSet[product.name] = product.location == "2";
                    products.Add(product);
                }
            }
            else
            {
                fg_log.AddMessage($"No Forge subscriptions found", true);
            }

            OnGetWorkshopSubscriptionsComplete();
        }

        private void OnGetWorkshopSubscriptionsComplete()
        {
            fg_log.AddMessage("Checking for updates...", true);

            GetPackages();
        }

        /// <summary>
        /// Clearing curDLType makes the first package's category heading print even if the previous
        /// pass ended on the same category.
        /// </summary>
        private void GetPackages()
        {
            products.Sort();

            curDLType = "";
            GetNextPackage();
        }

        /// <summary>
        /// Takes the package at the head of the queue, reports progress, and either skips it when
        /// the vault copy is current or requests its manifest, with HandlePackage as the callback.
        /// An empty queue ends the pass. With 5 queued packages the first call stores 5 and reports
        /// 0 of 5, and after two removals it reports 2 of 5.
        /// </summary>
        public void GetNextPackage()
        {
            if (products.Count <= 0)
            {
                UpdateComplete();
                return;
            }

            fg_product product = products[0];

            if (productCount == null)
            {
                productCount = products.Count;
            }

            NotifyListeners_UpdateProgress(product.name, productCount.Value - products.Count, (int)productCount);

            // The local vault check comes first, so an up-to-date package costs no request and
            // counts as up to date.
            if (IsProductInVaultUpToDate(product))
            {
                StartCoroutine(NextPackage(true));
                return;
            }

            // The program heading prints only when no heading has been chosen yet. Program
            // packages are also kept out of the products heading, so a later program package falls
            // through every branch and keeps the current heading.
            if (curDLType == "" && (product.name == "ElviLorUpdater" || product.name == "ElviLor"))
            {
                curDLType = "PROGRAM";
                fg_log.AddMessage($"<b>Updating Program Files</b>", true);
            }
            else if (product.type == "EXAMPLE" && curDLType != "EXAMPLE")
            {
                curDLType = "EXAMPLE";
                fg_log.AddMessage($"<b>Updating Examples</b>", true);
            }
            else if (product.type == "PRODUCT" && curDLType != "PRODUCT" && product.name != "ElviLorUpdater" && product.name != "ElviLor")
            {
                curDLType = "PRODUCT";
                fg_log.AddMessage($"<b>Updating Products</b>", true);
            }
            else if (product.type == "PURCHASE" && curDLType != "PURCHASE")
            {
                curDLType = "PURCHASE";
                fg_log.AddMessage($"<b>Updating Purchases</b>", true);
            }
            else if (product.type == "WORKSHOP" && curDLType != "WORKSHOP")
            {
                curDLType = "WORKSHOP";
                fg_log.AddMessage($"<b>Updating Forge Subscriptions</b>", true);
            }
 
            // The URL follows the current heading, not product.type. A package reaching this line
            // while curDLType is "WORKSHOP" gets the workshop manifest, and other packages get the
            // purchase or general manifest according to isPurchase.
            string url = curDLType == "WORKSHOP"
                ? FG_UPDATE_HOST_NEW + FG_SCRIPT_GET_WORKSHOP_SUBSCRIPTION_MANIFEST
                : FG_UPDATE_HOST_NEW + (product.isPurchase ? FG_SCRIPT_GETPURCHASEMANIFEST : FG_SCRIPT_GETMANIFEST);

            var formData = GetStandardFormData();
            formData.Add("productid", product.id);

            phase = Phase.PP_GETPACKAGE;
            fg_downloader.Instance.Download(url, formData, HandlePackage);
            fg_log.AddMessage($"Checking package {product.name} for updates", true);
        }

        /// <summary>
        /// The yield defers the rest to the next frame, so each package's step starts from the
        /// coroutine rather than nesting inside the previous callback. Without it, a long run of
        /// up-to-date packages would recurse through GetNextPackage. When both flags are set,
        /// upToDate takes precedence over skip.
        /// </summary>
        IEnumerator<YieldInstruction> NextPackage(bool upToDate = false, bool skip = false)
        {
            yield return null;

            // The count check keeps the head from being removed, or counted, twice after the queue
            // has already been emptied.
            if (products.Count > 0)
            {
                products.RemoveAt(0);

                if (upToDate)
                {
                    numUpToDate++;
                }
                else if (skip)
                {
                    numSkipped++;
                }
                else
                {
                    numUpdated++;
                }
            }

            GetNextPackage();
        }

        /// <summary>
        /// Returns true only when the vault .dat exists, the stored manifest's Location equals the
        /// product's, both have build numbers and share at least one, and, for location 0 or 1,
        /// every listed file exists under the data channel path. For example, product builds [12,
        /// 14] against stored [14] match on 14.
        /// </summary>
        private bool IsProductInVaultUpToDate(fg_product product)
        {
            string vaultFile = System.IO.Path.Combine(fg_settings.Instance.VaultPath, product.name + ".dat");

            if (File.Exists(vaultFile))
            {
                Stream manifestStream = FileManager.OpenFile("manifest.json", product.name);
                if (manifestStream != null)
                {
                    try
                    {
                        // A leading byte-order mark or zero-width space is trimmed first, because
                        // either character at the start would make the JSON parse fail.
                        fg_product_manifest man = JsonUtility.FromJson<fg_product_manifest>(FileManager.GetStringFromStream(manifestStream).Trim(new char[] { '\uFEFF', '\u200B' }));
                        if (product.Location != man.Location)
                        {
                            return false;
                        }

                        if (product.buildNums != null && man.buildNums != null)
                        {
                            foreach (var pbn in product.buildNums)
                            {
                                foreach (var mbn in man.buildNums)
                                {
                                    if (pbn == mbn)
                                    {
                                        //check data
                                        if (man.location == 0 || man.location == 1)
                                        {
                                            // File names are always resolved against
                                            // DataChannelPath, and stored manifests with any other
                                            // location skip this presence check.
                                            for (int i = 0; i < man.files.files.Length; ++i)
                                            {
                                                string dataFile = System.IO.Path.Combine(fg_settings.Instance.DataChannelPath, man.files.files[i].name);
                                                if (!File.Exists(dataFile))
                                                {
                                                    fg_log.AddMessage($"{product.name}: {dataFile} not found");
                                                    return false;
                                                }
                                            }
                                        }

                                        //all files check out
                                        return true;
                                    }
                                }
                            }

                            // Reached only when no build number matches. Both lists are logged
                            // comma-joined, for example "[12,14], [15]".
                            string pbns = string.Join(",", Array.ConvertAll(product.buildNums, Convert.ToString));
                            string mbns = string.Join(",", Array.ConvertAll(man.buildNums, Convert.ToString));
                            fg_log.AddMessage($"{product.name}: build number mismatch [{pbns}], [{mbns}]");
                        }
                    }
                    catch (System.Exception e)
                    {
                        fg_log.AddMessage(e.Message);
                    }

                    manifestStream.Close();
                }
            }
            else
            {
                fg_log.AddMessage($"{product.name}: {vaultFile} not found in vault");
            }

            return false;
        }

        /// <summary>
        /// Stores the fetched manifest on the head package, skips packages with no manifest or file
        /// list, and downloads the package when ProcessPackageFiles reports work to do. Otherwise
        /// the package is counted as up to date.
        /// </summary>
        private void HandlePackage(object response, bool error)
        {
            // With no head package to attach the manifest to, the phase becomes PP_ERROR and the
            // chain stops without calling UpdateComplete.
            if (products.Count <= 0)
            {
                phase = Phase.PP_ERROR;
                return;
            }

            string jsonString = ((string)response);
            fg_product_manifest manifest = null;

            try
            {
                manifest = JsonUtility.FromJson<fg_product_manifest>(jsonString);
            }
            catch
            {
                fg_log.AddError("HandlePackage", "Could not parse manifest: " + jsonString, true);
                fg_log.AddMessage("Retrying in 10 seconds", true);
                TimedCallbackHelper.Instance.SetCallback(10f, () => GetNextPackage());
                return;
            }

            // Both the parsed manifest and its raw text are stored before the null check, so a
            // skipped package still carries what the server sent.
            products[0].manifest = manifest;
            products[0].sManifest = jsonString;

            if ((manifest == null) || (manifest.files == null))
            {
                StartCoroutine(NextPackage(skip: true));
                return;
            }

            fg_product product = products[0];

            // A true result sends the package to download, and a false result logs it as up to
            // date.
            if (product.ProcessPackageFiles(s_bIgnoreVaultManifests))
            {
                bool productInVault = product.IsVault;
                bool hasVaultKeyFile = FileManager.IsValidVaultKey();

                // A vault package needs a valid vault key. Without one the package is skipped and
                // s_bVaultSkip makes the end-of-update summary report the problem.
                if (productInVault && !hasVaultKeyFile)
                {
                    //skip vaults if there is no key file
                    s_bVaultSkip = true;
                    fg_log.AddMessage("Skipping vault package " + product.name, true);
                    StartCoroutine(NextPackage(skip: true));
                    return;
                }

                s_iPackageSet[product.name] = true;
                DownloadPackage(product, OnPackageDownloaded);
                return;
            }

            fg_log.AddMessage("    " + product.name + " is up to date");
            StartCoroutine(NextPackage(true));
        }

        /// <summary>
        /// Requests the package file and, once it arrives, unzips ordinary packages asynchronously
        /// after a half-second timed callback. The updater's own package is instead written
        /// unextracted as a .dat.new file. Both paths end by calling onPackageDownloaded.
        /// </summary>
        void DownloadPackage(fg_product product, System.Action<fg_product> onPackageDownloaded)
        {
            string url = FG_UPDATE_HOST_NEW + (product.type != "WORKSHOP" ? FG_SCRIPT_GETFILE : FG_SCRIPT_GET_WORKSHOP_FILE);

            Dictionary<string,string> formData = GetStandardFormData();
            formData.Add("productid", product.id);

            phase = Phase.PP_GETPACKAGEFILE;

            fg_log.AddMessage("    " + product.name + " Updating", true);

            fg_download_item downloadItem = new fg_download_item(url, formData, (response, error) =>
            {
                NotifyListeners_FileComplete();

                // Because each unzip result is written to s_bProductFailureBypass, the package
                // unpacked last decides whether the content.dat files are kept at the end of the
                // pass.
                if (product.name != "ElviLorUpdater")
                {
                    fg_log.AddMessage("    " + product.name + " Decompressing", true);
                    TimedCallbackHelper.Instance.SetCallback(0.5f, () =>
                        fg_async_unzip.Instance.UnzipProductAsync(product, (byte[])response, (success) =>
                        {
                            fg_log.AddMessage("    " + product.name + " Update Complete", true);
                            s_bProductFailureBypass = success;
                            onPackageDownloaded?.Invoke(product);
                        })
                    );
                }
                else
                {
                    // InstallPackage later looks for a file with this same name,
                    // ElviLorUpdater.dat.new, under the app path and unpacks it from there.
                    MemoryStream ms = new MemoryStream((byte[])response);
                    string updaterDestination = System.IO.Path.Combine(product.GetDirectory(), "ElviLorUpdater.dat.new");

                    var streams = new List<MemoryStream>();
                    FileManager.SaveStreamToFile(ms, updaterDestination, null, streams, "");
                    ms.Dispose();
                    ms.Close();

                    // SaveStreamToFile adds to this list any extra streams it opens, and they are
                    // disposed here after the write.
                    foreach(var stream in streams)
                    {
                        stream.Dispose();
                        stream.Close();
                    }
                    
                    onPackageDownloaded?.Invoke(product);
                }
            },
            true,
            product.size,
            product.name);

            fg_downloader.Instance.Download(downloadItem);

        }

        /// <summary>
        /// FinalizePackage runs before InstallPackage, so any per-package bookkeeping is complete
        /// before the chain moves on.
        /// </summary>
        private void OnPackageDownloaded(fg_product product)
        {
            product.FinalizePackage();
            InstallPackage(product);
        }

        /// <summary>
        /// Packages other than the two program packages simply advance the queue. The main
        /// program's files go to its ElviLor_NEW folder and are not installed here. For the updater
        /// package, the saved .dat.new file is unzipped, the new updater executable is copied into
        /// place, and the application quits so that OnApplicationQuit can relaunch it.
        /// </summary>
        private void InstallPackage(fg_product product)
        {
            //ElviLor.exe is not done downloading yet, do not unzip
            //We will assume updater has no new files in ElviLor_NEW
            if (product.name == "ElviLor")
            {
                StartCoroutine(NextPackage());
                return;
            }

            if (product.name == "ElviLorUpdater")
            {
                string updaterFileValidationFile = System.IO.Path.Combine(fg_settings.Instance.appPath, "ElviLorUpdater.dat");
                string newUpdaterFile = System.IO.Path.Combine(fg_settings.Instance.appPath, "ElviLorUpdater.dat.new");

                if (File.Exists(newUpdaterFile))
                {
                    fg_log.AddMessage("New Updater found, unzipping...", true);

                    string newUpdaterPath = System.IO.Path.Combine(fg_settings.Instance.appPath, "ElviLorUpdater_NEW");

                    if (!System.IO.Directory.Exists(newUpdaterPath))
                    {
                        System.IO.Directory.CreateDirectory(newUpdaterPath);
                    }

                    fg_async_unzip.Instance.UnzipAsync(newUpdaterFile, newUpdaterPath, success =>
                    {
                        UnityEngine.Debug.Log("Unzip updater callback success: " + success.ToString());

                        if (success)
                        {
                            // On success the old validation file and the downloaded archive are
                            // removed before the copy, so that ElviLorUpdater.dat.new is no longer
                            // left in the app path.
                            FileManager.FileDeleteSafe(updaterFileValidationFile);
                            FileManager.FileDeleteSafe(newUpdaterFile);

                            fg_log.AddMessage("Copying new self updater.", true);
                            string updaterExe = System.IO.Path.Combine(newUpdaterPath, FG_UPDATER_EXE_NAME);
                            string updaterDest = System.IO.Path.Combine(fg_settings.Instance.appPath, FG_UPDATER_EXE_NAME);

                            if (System.IO.File.Exists(updaterExe))
                            {
                                if (System.IO.File.Exists(updaterDest))
                                {
                                    System.IO.File.Delete(updaterDest);
                                }

                                System.IO.File.Copy(updaterExe, updaterDest);
                                System.IO.File.Delete(updaterExe);

                                s_bSelfUpdate = true;

                                fg_log.AddMessage("Relaunching...", true);
                            }
                            else
                            {
                                fg_log.AddMessage("Could not find a new self updater, continuing with current self updater.", true);
                            }

                            // Quits whether or not a new executable was found. OnApplicationQuit
                            // then starts the updater at the app path while the ElviLorUpdater_NEW
                            // folder exists, and Start on that next run deletes the folder and
                            // resumes with skipUpdater set.
                            UnityEngine.Application.Quit();
                        }
                        else
                        {
                            fg_log.AddError("HandlePackage", "Could not unzip updater!", true);
                            StartCoroutine(NextPackage());
                        }
                    });
                }
            }
            else
            {
                StartCoroutine(NextPackage());
            }
        }


        /// <summary>
        /// Queues a file-size request for the given product and hands the parsed size to
        /// continueAction. Any response that does not parse as an unsigned number becomes 1, so
        /// "abc" gives 1.
        /// </summary>
        private void GetFileSize(fg_product product, Dictionary<string, string> formData, System.Action<ulong> continueAction)
        {
            fg_download_item downloadItem = new fg_download_item(
                FG_UPDATE_HOST_NEW + FG_SCRIPT_GETFILESIZE,
                formData,
                (response, error) =>
                {
                    ulong fileSize = 1;
                    if (!ulong.TryParse((string)response, out fileSize))
                    {
                        fileSize = 1;
                    }

                    continueAction?.Invoke(fileSize);
                },
                false,
                1,
                product.name
            );

            fg_downloader.Instance.Download(downloadItem);
        }

        /// <summary>
        /// Chooses the base folder from the product's location and redirects the main program into
        /// its ElviLor_NEW subfolder unless ignoreUpdater is set. For example, a Data-location file
        /// "a/b.txt" resolves under DataChannelPath as a/b.txt before Utils.FormatPath is applied.
        /// </summary>
        private string GetFilePath(fg_product product, fg_file file, bool ignoreUpdater = false)
        {
            string path = fg_settings.Instance.appPath;

            switch (product.Location)
            {
                case fg_product.ProductLocation.Application:
                    path = fg_settings.Instance.appPath;
                    break;
                case fg_product.ProductLocation.Data:
                    path = fg_settings.Instance.DataChannelPath;
                    break;
                case fg_product.ProductLocation.Vault:
                    path = fg_settings.Instance.VaultPath;
                    break;
            }

            if (!ignoreUpdater)
            {
                if (product.name == "ElviLor")
                {
                    path = System.IO.Path.Combine(path, "ElviLor_NEW");
                }
            }

            path = System.IO.Path.Combine(path, file.name);
            path = Utils.FormatPath(path);

            return path;
        }

        bool canValidatePackages = false;

        /// <summary>
        /// The three counters are reset in UpdateFromWeb and incremented only by NextPackage.
        /// Together they give the "products checked" total.
        /// </summary>
        private int numUpToDate = 0;
        private int numUpdated = 0;
        private int numSkipped = 0;

        /// <summary>
        /// Finishes a pass by pruning the vault, tidying content files, updating settings,
        /// notifying listeners and logging totals. ValidatePackages must run before Reset, because
        /// Reset clears both s_iPackageSet and canValidatePackages.
        /// </summary>
        private void UpdateComplete()
        {
            ValidatePackages();

            // The flag starts false in every pass, so a pass in which no product was unzipped, or
            // the last unzip failed, deletes both content.dat files.
            if (!s_bProductFailureBypass)
            {
                FileManager.FileDeleteSafe(System.IO.Path.Combine(fg_settings.Instance.dataPath, "content.dat"));
                FileManager.FileDeleteSafe(System.IO.Path.Combine(fg_settings.Instance.dataPath, "content.dat.tmp"));
            }

            // Set true and saved only once. Later passes leave the setting alone.
            if (!fg_settings.Instance.examplesInstalled)
            {
                fg_settings.Instance.examplesInstalled = true;
                fg_settings.Save();
            }

            if (s_bVaultSkip)
            {
                fg_log.AddMessage("Unable to create vault. Check your license key setting.", true);
            }

            CheckCanLaunchGame();
            skipUpdater = false;
            productCount = null;
            products.Clear();
            fg_settings.UpdateDownloadHashes();

            NotifyListeners_UpdateComplete();

            // Each noun is chosen separately, so for example 1 updated and 3 up to date read "1
            // product updated" and "3 products up to date".
            string updatedCount = numUpdated == 1 ? "product" : "products";
            string upToDateCount = numUpToDate == 1 ? "product" : "products";
            string skippedCount = numSkipped == 1 ? "product" : "products";

            int checkCount = numUpdated + numUpToDate + numSkipped;

            fg_log.AddMessage($"{checkCount} products checked", true);

            if (numUpdated > 0)
            {
                fg_log.AddMessage($"{numUpdated} {updatedCount} updated", true);
            }

            if (numUpToDate > 0)
            {
                fg_log.AddMessage($"{numUpToDate} {upToDateCount} up to date", true);
            }

            if (numSkipped > 0)
            {
                fg_log.AddMessage($"{numSkipped} {skippedCount} skipped", true);
            }

            fg_log.EndLogSession();

            PerfTimer.Instance.StopTimer("FullUpdate");

            Reset(Phase.PP_DONE);

            // The game is launched after a first install, or when the updater was started with
            // "-c".
            if (firstTimeRun || (!string.IsNullOrEmpty(commandArgs) && commandArgs == "-c"))
            {
                NotifyListeners_LaunchGame();
            }
        }

        /// <summary>
        /// Ends the pass early: it prunes the vault if the lists were complete, logs how much was
        /// left unchecked, runs the caller's cancel callback, and notifies listeners with
        /// wasCanceled set.
        /// </summary>
        public void CancelUpdate()
        {
            ValidatePackages();

            if (!s_bProductFailureBypass)
            {
                FileManager.FileDeleteSafe(System.IO.Path.Combine(fg_settings.Instance.dataPath, "content.dat"));
                FileManager.FileDeleteSafe(System.IO.Path.Combine(fg_settings.Instance.dataPath, "content.dat.tmp"));
            }

            // The unchecked count is logged only after purchases were fetched, since before then
            // the queue does not hold every package yet. An empty queue means every package was
            // handled, so the download hashes are updated as in a normal finish.
            if (products.Count > 0)
            {
                fg_log.AddMessage("Update cancelled", true);
                if (canValidatePackages)
                {
                    fg_log.AddMessage($"{products.Count} packages were not checked", true);
                }
            }
            else
            {
                fg_settings.UpdateDownloadHashes();
            }

            products.Clear();

            CheckCanLaunchGame();
            skipUpdater = false;
            productCount = null;
            products.Clear();

            if (s_bVaultSkip)
            {
                fg_log.AddMessage("Unable to create vault. Check your license key setting.", true);
            }

            cancelCallback?.Invoke();

            NotifyListeners_UpdateComplete(true);

            fg_log.EndLogSession();
            Reset(Phase.PP_DONE);
        }

        /// <summary>
        /// Does nothing until the product and purchase lists are complete. With an invalid vault
        /// key, the vault folder is cleared through DirectoryDeleteRecursive. Otherwise subfolders
        /// and non-.dat files are removed, and every .dat whose name is not in s_iPackageSet is
        /// deleted along with the data files its manifest lists. For example, with A.dat, B.dat and
        /// x.txt and only A known, x.txt, B.dat and B's files go.
        /// </summary>
        private void ValidatePackages()
        {
            if (!canValidatePackages)
            {
                return;
            }

            fg_log.AddMessage("Validating packages...", true);

            if(!FileManager.IsValidVaultKey())
            {
                FileManager.DirectoryDeleteRecursive(fg_settings.Instance.VaultPath, false);
                return;
            }

            List<string> vaultPackages = new List<string>();

            foreach(var d in System.IO.Directory.GetDirectories(fg_settings.Instance.VaultPath))
            {
                FileManager.DirectoryDeleteRecursive(d, true);
            }

            foreach (var file in System.IO.Directory.GetFiles(fg_settings.Instance.VaultPath))
            {
                if (System.IO.Path.GetExtension(file) == ".dat")
                {
                    vaultPackages.Add(System.IO.Path.GetFileNameWithoutExtension(file));
                }
                else
                {
                    FileManager.FileDeleteSafe(file);
                }
            }

            // The dictionary serves as a set, so a file listed by several stale manifests is
            // deleted only once.
            Dictionary<string, bool> filesToDelete = new Dictionary<string, bool>();

            foreach (var package in vaultPackages)
            {
                if (!s_iPackageSet.ContainsKey(package))
                {
                    Dictionary<string, bool> extraFiles = new Dictionary<string, bool>();

                    Stream dataPackageJson = FileManager.OpenFile("manifest.json", package);

                    if (dataPackageJson != null)
                    {
                        // If the stored manifest cannot be read, the exception is swallowed, and
                        // the vault file is still deleted below without its data files.
                        try
                        {
                            fg_product_manifest man = JsonUtility.FromJson<fg_product_manifest>(FileManager.GetStringFromStream(dataPackageJson).Trim(new char[] { '\uFEFF', '\u200B' }));
                            if (man != null)
                            {
                                if (man.files != null && man.files.files != null)
                                {
                                    foreach (var file in man.files.files)
                                    {
                                        if (!string.IsNullOrEmpty(file.name))
                                        {
                                            extraFiles[System.IO.Path.Combine(fg_settings.Instance.DataChannelPath, file.name)] = true;
                                        }
                                    }
                                }
                            }
                        }
                        catch (System.Exception)
                        {
                        }

                        dataPackageJson.Close();
                    }

                    filesToDelete[FileManager.GetVaultFileName(package)] = true;

                    foreach (var file in extraFiles.Keys)
                    {
                        filesToDelete[file] = true;
                    }
                }
            }

            foreach (var file in filesToDelete.Keys)
            {
                FileManager.FileDeleteSafe(file);
            }
        }


        /// <summary>
        /// The username is checked before the license key, so a user missing both sees only the
        /// NoUsername check.
        /// </summary>
        public void CheckSettings()
        {
            if (string.IsNullOrEmpty(fg_settings.Instance.username))
            {
                NotifyListeners_ShowCheck(UpdaterCheckType.NoUsername);
                return;
            }

            if (string.IsNullOrEmpty(fg_settings.Instance.licenseKey))
            {
                NotifyListeners_ShowCheck(UpdaterCheckType.FirstTime);
                return;
            }

            NotifyListeners_ClearCheck();
        }

        /// <summary>
        /// Each notifier walks its listener list with foreach, so a listener that registers or
        /// unregisters during the callback makes the enumeration throw.
        /// </summary>
        public void NotifyListeners_ShowCheck(UpdaterCheckType checkType)
        {
            foreach (fg_interface_updater listener in updaterListeners)
            {
                listener.ShowCheck(checkType);
            }
        }

        public void NotifyListeners_OpenSettings()
        {
            foreach (fg_interface_updater listener in updaterListeners)
            {
                listener.OpenSettings();
            }
        }

        public void NotifyListeners_ShowTutorial(System.Action<bool> callback)
        {
            foreach (fg_interface_updater listener in updaterListeners)
            {
                listener.OpenTutorial(callback);
            }
        }

        public void NotifyListeners_Uninstall(System.Action cancelCallback = null)
        {
            foreach (fg_interface_updater listener in updaterListeners)
            {
                listener.Uninstall(cancelCallback);
            }
        }

        public void NotifyListeners_UninstallComplete()
        {
            foreach (fg_interface_updater listener in updaterListeners)
            {
                listener.UninstallComplete();
            }
        }

        public void NotifyListeners_LaunchGame()
        {
            foreach (fg_interface_updater listener in updaterListeners)
            {
                listener.LaunchGame();
            }
        }

        public void NotifyListeners_ClearCheck()
        {
            foreach (fg_interface_updater listener in updaterListeners)
            {
                listener.ClearCheck();
            }
        }

        public void NotifyListeners_UpdateStarted()
        {
            foreach (fg_interface_updater listener in updaterListeners)
            {
                listener.UpdateStarted();
            }
        }


        /// <summary>
        /// curPackage is the number of packages already removed from the queue, so it runs from 0
        /// up to totalPackages minus one.
        /// </summary>
        public void NotifyListeners_UpdateProgress(string currentPackage, int curPackage, int totalPackages)
        {
            foreach (fg_interface_downloader listener in listeners)
            {
                listener.UpdateProgressUpdated(currentPackage, curPackage, totalPackages);
            }
        }

        public void NotifyListeners_UpdateComplete(bool wasCanceled = false)
        {
            foreach (fg_interface_downloader listener in listeners)
            {
                listener.UpdateComplete(wasCanceled);
            }
        }

        public void NotifyListeners_FileComplete()
        {
            foreach (fg_interface_downloader listener in listeners)
            {
                listener.FileComplete();
            }
        }

        /// <summary>
        /// Registers the singleton, applies the frame settings, starts logging and reads the
        /// command line. CheckCanLaunchGame runs here so that the first-install decision in
        /// OnGetProductsComplete has a value even before any update pass.
        /// </summary>
        private void Awake()
        {
            SetInstance(this);

            QualitySettings.vSyncCount = setting_vSync;
            Application.targetFrameRate = setting_targetFPS;

            if (!PrefManager.initialized)
            {
                PrefManager.Init();
            }

            fg_log.CreateLogFile();

            // Index 0 of GetCommandLineArgs is the program path, so args[1] is the first real
            // argument, and any later arguments are ignored.
            string[] args = Environment.GetCommandLineArgs();
            fg_log.AppendToLogFile("ARGS: " + args.Length);

            if (args.Length > 1)
            {
                commandArgs = args[1].Trim();
                fg_log.AppendToLogFile("COMMAND: '" + commandArgs + "'");
            }

            CheckCanLaunchGame();

            Utils.FixShortcuts();
        }

        /// <summary>
        /// Returns true when any process named "ElviLor" is running. Errors while listing processes
        /// are logged and treated as no process running.
        /// </summary>
        private bool CheckFGProcess()
        {
            string processName = "ElviLor";

            try
            {

                Process[] fgProcesses = Process.GetProcessesByName(processName);

                return fgProcesses != null && fgProcesses.Length > 0;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError(e);
            }

            return false;
        }

        /// <summary>
        /// Polls once per second until no game process is running, then checks settings and looks
        /// for leftovers of a self-update. A leftover ElviLorUpdater_NEW folder or ElviLor.dat.new
        /// file makes it resume an update with the updater package skipped and keep the log file.
        /// Without leftovers it acts on commandArgs, and a null or unlisted argument does nothing.
        /// </summary>
        IEnumerator Start()
        {
            while (CheckFGProcess())
            {
                yield return new WaitForSeconds(1);
            }

            fg_log.AppendToLogFile("Start()");
            CheckSettings();
            DirectoryInfo info = System.IO.Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory);
            fg_log.AppendToLogFile("DirectoryInfo: " + info.FullName);

            bool autoResume = false;

            fg_log.AppendToLogFile("DefaultAppPath: " + fg_settings.Instance.DefaultAppPath);

            string updaterPath = System.IO.Path.Combine(fg_settings.Instance.appPath, "ElviLorUpdater_NEW");

            fg_log.AddMessage("Find update folder: " + updaterPath);
            fg_log.AddMessage("File.Exists() = " + System.IO.Directory.Exists(updaterPath).ToString());

            if (System.IO.Directory.Exists(updaterPath))
            {
                autoResume = true;
                try
                {
                    fg_log.AddMessage("Cleanup old Updater data " + updaterPath, true);
                    System.IO.Directory.Delete(updaterPath, true);
                }
                catch (Exception ex)
                {
                    fg_log.AddMessage("Failed to cleanup old updater data: " + ex, false);
                }
            }

            string updaterValidationFile = System.IO.Path.Combine(fg_settings.Instance.appPath, "ElviLor.dat.new");

            if (File.Exists(updaterValidationFile))
            {
                autoResume = true;

                try
                {
                    fg_log.AddMessage("Cleanup old updater data " + updaterValidationFile, true);
                    System.IO.File.Delete(updaterValidationFile);
                }
                catch
                {
                    fg_log.AddMessage("Failed to cleanup old updater data.", true);
                }
            }

            if (!autoResume)
            {
                fg_log.ClearLogFile();
            }

            if (fg_settings.Instance.debugMode)
            {
                fg_log.PrependSettingsInfo();
            }

            // Wait a frame for any new callbacks to register before calling UpdateFromWeb().
            yield return 0;

            skipUpdater = autoResume;

            if (autoResume)
            {
                // Settings are saved before the resumed pass starts.
                fg_settings.Save();

                fg_log.AddMessage("Resuming Update", true);
                UpdateFromWeb(skipUpdater);
            }
            else
            {
                switch (commandArgs)
                {
                    case "-uninstall":
                        {
                            NotifyListeners_Uninstall();
                        }
                        break;
                    case "-s":
                        {
                            NotifyListeners_OpenSettings();
                        }
                        break;
                    case "-c":
                        {
                            fg_log.AddMessage($"Beginning update.", true);
                            UpdateFromWeb();
                        }
                        break;
                    case "-i":
                        {
                            fg_log.AddMessage("Showing first-time install window");
                            
                            NotifyListeners_ShowTutorial((startUpdate) =>
                            {
                                if(startUpdate)
                                {
                                    UpdateFromWeb();
                                }
                            });
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Starting the coroutine by name allows only one object argument, which is why Uninstall
        /// takes an object and casts it back to the progress action.
        /// </summary>
        public void DoUninstall(System.Action<float> UpdateProgress)
        {
            StartCoroutine("Uninstall", UpdateProgress);
        }

        /// <summary>
        /// Returns the file names from the product's stored manifest. If the manifest cannot be
        /// opened or parsed, it returns an empty or partial list.
        /// </summary>
        List<string> GetProductManifestFiles(string product)
        {
            List<string> files = new List<string>();
            Stream manifestStream = FileManager.OpenFile("manifest.json", product);
            if (manifestStream != null)
            {
                try
                {
                    fg_product_manifest man = JsonUtility.FromJson<fg_product_manifest>(FileManager.GetStringFromStream(manifestStream).Trim(new char[] { '\uFEFF', '\u200B' }));

                    for (int i = 0; i < man.files.files.Length; ++i)
                    {
                        files.Add(man.files.files[i].name);
                    }
                }
                catch (System.Exception e)
                {
                    fg_log.AddMessage(e.Message);
                }
                manifestStream.Close();
            }

            return files;
        }

        /// <summary>
        /// Gathers installed files and folders from the stored manifests of both program packages,
        /// or from install.log when the updater's vault file is missing, then deletes them and
        /// every channel's vault-listed data, reporting progress as a fraction. Shortcuts and the
        /// uninstall registry entry go last.
        /// </summary>
        public IEnumerator Uninstall(object obj)
        {
            fg_settings.ComputeLicenseHash();
            FileManager.InitVaultKey();

            System.Action<float> UpdateProgress = obj as System.Action<float>;

            List<string> installedFiles = new List<string>();
            List<string> installedDirs = new List<string>();

            if (File.Exists(System.IO.Path.Combine(fg_settings.Instance.dataPath, "vault", "ElviLor.dat")))
            {
                List<string> files = GetProductManifestFiles("ElviLor");
                for (int i = 0; i < files.Count; ++i)
                {
                    string path = System.IO.Path.Combine(fg_settings.Instance.appPath, files[i]);
                    string dir = System.IO.Path.GetDirectoryName(path);

                    installedFiles.Add(path);
                    // The app folder itself is never added, so deleting folders later cannot
                    // remove the whole install root.
                    if (!installedDirs.Contains(dir) && dir != fg_settings.Instance.appPath)
                    {
                        installedDirs.Add(dir);
                    }
                }
            }

            if (File.Exists(System.IO.Path.Combine(fg_settings.Instance.dataPath, "vault", "ElviLorUpdater.dat")))
            {
                List<string> files = GetProductManifestFiles("ElviLorUpdater");
                for (int i = 0; i < files.Count; ++i)
                {
                    string path = System.IO.Path.Combine(fg_settings.Instance.appPath, files[i]);
                    string dir = System.IO.Path.GetDirectoryName(path);

                    installedFiles.Add(path);
                    if (!installedDirs.Contains(dir) && dir != fg_settings.Instance.appPath && dir != System.IO.Path.Combine(fg_settings.Instance.appPath, "FGUpdaterEngine"))
                    {
                        installedDirs.Add(dir);
                    }
                }
            }
            else
            {
                string installLogName = System.IO.Path.Combine(fg_settings.Instance.appPath, "install.log");
                if (File.Exists(installLogName))
                {
                    // Matches whole lines such as File: wrote 1024 to "C:\Game\a.dll" and captures
                    // the quoted path as the file name.
                    Regex fileRegex = new Regex(@"^File: wrote \d+ to ""(?<filename>.*)""$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

                    // The install log is read as UTF-16 text through Encoding.Unicode.
                    string[] installLines = File.ReadAllLines(installLogName, System.Text.Encoding.Unicode);
                    for (int i = 0; i < installLines.Length; ++i)
                    {
                        MatchCollection fileMatches = fileRegex.Matches(installLines[i]);
                        for (int j = 0; j < fileMatches.Count; ++j)
                        {
                            string path = fileMatches[j].Groups["filename"].Value;
                            installedFiles.Add(path);

                            string dir = System.IO.Path.GetDirectoryName(path);
                            if (!installedDirs.Contains(dir) && dir != fg_settings.Instance.appPath && dir != System.IO.Path.Combine(fg_settings.Instance.appPath, "FGUpdaterEngine"))
                            {
                                installedDirs.Add(dir);
                            }
                        }
                    }
                }
            }

            // The total counts every file and folder plus the vault files of each channel and of
            // the live vault, so each later step moves the fraction by one unit.
            float total = installedFiles.Count + installedDirs.Count;
            int count = 0;

            string[] channelDirectories = System.IO.Directory.GetDirectories(System.IO.Path.Combine(fg_settings.Instance.dataPath, "channels"));
            for (int i = 0; i < channelDirectories.Length; ++i)
            {
                string channelVaultDirectory = System.IO.Path.Combine(channelDirectories[i], "vault");
                int vaultCount = System.IO.Directory.GetFiles(channelVaultDirectory).Length;
                fg_log.AddMessage($"{vaultCount} in {channelVaultDirectory}");
                total += vaultCount;
            }

            int liveCount = System.IO.Directory.GetFiles(fg_settings.Instance.VaultPathLive).Length;
            fg_log.AddMessage($"{liveCount} in {fg_settings.Instance.VaultPathLive}");
            total += liveCount;

            for (int i = 0; i < installedFiles.Count; ++i, ++count)
            {
                // Progress is reported before each deletion, so with a total of 10 the first calls
                // report 0, 0.1 and so on.
                UpdateProgress(count / total);

                try
                {
                    if (System.IO.File.Exists(installedFiles[i]))
                    {
                        System.IO.File.Delete(installedFiles[i]);
                        fg_log.AddMessage("Deleted file " + installedFiles[i]);
                    }
                }
                catch (Exception e)
                {
                    fg_log.AddException("Unable to delete file " + installedFiles[i], e);
                }

                yield return null;
            }

            // Sorting by path length puts parents before their subfolders. A recursive delete of a
            // parent removes its children, and the Exists check then skips them without error.
            installedDirs.Sort((x, y) => x.Length.CompareTo(y.Length));

            for (int i = 0; i < installedDirs.Count; ++i, ++count)
            {
                try
                {
                    if (System.IO.Directory.Exists(installedDirs[i]))
                    {
                        System.IO.Directory.Delete(installedDirs[i], true);
                        fg_log.AddMessage("Removed directory " + installedDirs[i]);
                    }
                }
                catch (Exception e)
                {
                    fg_log.AddException("Unable to remove directory " + installedDirs[i], e);
                }

                yield return null;
            }

            for (int i = 0; i < channelDirectories.Length; i++)
            {
                // Waiting on each nested coroutine makes the channels uninstall one after another
                // rather than in parallel.
                yield return StartCoroutine(UninstallChannelData(channelDirectories[i], () => UpdateProgress(++count / total)));
            }

            yield return StartCoroutine(UninstallChannelData(fg_settings.Instance.dataPath, () => UpdateProgress(++count / total)));

            UninstallShortcuts();

            // Progress ends at exactly 1.0 even when the counted steps did not add up to the
            // total.
            UpdateProgress(1.0f);

            NotifyListeners_UninstallComplete();
        }

        /// <summary>
        /// For each file in the channel's vault, reads that product's manifest from the same vault
        /// folder and passes it to FileManager.Uninstall. A failure on one file is logged, and
        /// progress still advances before the next frame.
        /// </summary>
        private IEnumerator<YieldInstruction> UninstallChannelData(string channelDirectory, System.Action updateProgress)
        {
            fg_log.AddMessage("Uninstalling " + channelDirectory, true);

            string vaultDirectory = System.IO.Path.Combine(channelDirectory, "vault");

            string[] vaultFiles = System.IO.Directory.GetFiles(vaultDirectory);

            for (int i = 0; i < vaultFiles.Length; i++)
            {
                try
                {
                    string product = System.IO.Path.GetFileNameWithoutExtension(vaultFiles[i]);

                    Stream manifestStream = FileManager.OpenFile("manifest.json", product, vaultDirectory);
                    if (manifestStream != null)
                    {
                        string jsonString = FileManager.GetStringFromStream(manifestStream);
                        manifestStream.Close();

                        jsonString = jsonString.Trim(new char[] { '\uFEFF', '\u200B' });

                        FileManager.Uninstall(JsonUtility.FromJson<fg_product_manifest>(jsonString), channelDirectory, true);
                    }
                }
                catch (System.Exception e)
                {
                    fg_log.AddMessage(e.Message);
                }

                updateProgress();
                yield return null;
            }
        }

        /// <summary>
        /// Removes the desktop shortcut, the program's Start menu folder and the machine-wide
        /// uninstall registry subkey. Opening HKLM for writing usually needs administrator rights,
        /// and that failure, as well as a missing subkey, surfaces as an exception that is logged
        /// here.
        /// </summary>
        private void UninstallShortcuts()
        {
            string desktopShortcut = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "ElviLor Unity.lnk");
            fg_log.AddMessage("Uninstall desktop shortcut.");
            if (System.IO.File.Exists(desktopShortcut))
            {
                fg_log.AddMessage("-Shortcut found, try delete");
                System.IO.File.Delete(desktopShortcut);
            }

            string bravelioStartMenu = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "BraveLio", "ElviLor");
            fg_log.AddMessage("Uninstall Start menu shortcuts: " + bravelioStartMenu, true);

            if (System.IO.Directory.Exists(bravelioStartMenu))
            {
                fg_log.AddMessage("-Shortcut found, try delete");
                System.IO.Directory.Delete(bravelioStartMenu, true);
            }

            fg_log.AddMessage("Clear uninstall registry entry.");
            const string userRoot = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            const string subkey = "ElviLor";

            try
            {
                using (RegistryKey parent = Registry.LocalMachine.OpenSubKey(userRoot, true))
                {
                    fg_log.AddMessage("UNINSTALL KEY NAME: " + parent.Name);
                    fg_log.AddMessage("Found uninstall reg key");
                    if (parent != null)
                    {
                        fg_log.AddMessage("Delete Key!");
                        parent.DeleteSubKeyTree(subkey);
                    }
                }
            }
            catch (Exception ex)
            {
                fg_log.AddMessage("Exception deleting reg key: " + ex.ToString());
            }
        }

        /// <summary>
        /// Holds the names of every package seen in the current pass. ValidatePackages keeps a
        /// vault file only if its name is a key and ignores the stored flag, and Reset clears the
        /// set.
        /// </summary>
        static Dictionary<string, bool> s_iPackageSet = new Dictionary<string, bool>();
        /// <summary>
        /// Starts the updater executable at the app path, with the same first argument, whenever
        /// the ElviLorUpdater_NEW folder exists on quit. Otherwise it logs that no self-update
        /// shell was found.
        /// </summary>
        private void OnApplicationQuit()
        {
            fg_log.AddMessage("OnApplicationQuit()");

            string updaterPath = System.IO.Path.Combine(fg_settings.Instance.appPath, "ElviLorUpdater_NEW");
            string updaterExe = System.IO.Path.Combine(fg_settings.Instance.appPath, FG_UPDATER_EXE_NAME);

            if (Directory.Exists(updaterPath) && File.Exists(updaterExe))
            {
                try
                {
                    Process.Start(updaterExe, commandArgs);
                }
                catch (System.Exception e)
                {
                    fg_log.AddError("OnApplicationQuit", string.Format("Could not start self update path '{0}'", updaterExe), true);
                    fg_log.AddException("OnApplicationQuit", e);
                }
            }
            else
            {
                fg_log.AddError("OnApplicationQuit", $"Could not find shell {updaterExe} To self-update!", true);
            }
        }
    }
}
