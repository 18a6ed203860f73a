/*
 * Keeps an in-memory list of purchase receipts, persists each through TransactionReceipt, and
 * syncs them with the server's transaction endpoint. Initialize must run first: it records the OS
 * sent with requests, marks the manager ready and loads stored receipts. Until then
 * ProcessReceiptQueue does nothing. Receipts not yet saved or validated are posted in one batch,
 * and the reply's saved, valid and invalid id lists set flags that are written back before ad-free
 * state and web applications are refreshed in Settings. The restore methods pull past transactions
 * from user details or the server, merge them by TransactionId, and raise Restored when anything
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EltaTo.Extensions;
using EltaTo.Models;
using EltaTo.WebApi;

namespace EltaTo.Managers
{
    public class TransactionManager
    {
        private static readonly Lazy<TransactionManager> _instance = new Lazy<TransactionManager>(() => new TransactionManager());
        public static TransactionManager Current => _instance.Value;

        /// <summary>
        /// Raised by RestoreTransactions after at least one restored transaction was merged, once
        /// the Settings refresh is done.
        /// </summary>
        public event EventHandler Restored;
        public void OnRestored(EventArgs e)
        {
            Restored?.Invoke(this, e);
        }

        /// <summary>
        /// Gates ProcessReceiptQueue; Initialize sets it before the stored receipts finish loading.
        /// </summary>
        public bool IsInitialized { get; set; }

        private TransactionManager()
        {
            Receipts = new List<TransactionReceipt>();
        }

        public async Task Initialize(TransactionReceipt.OSType os)
        {
            OperatingSystem = os;
            // The flag is set before the load completes, so a queue run started meanwhile works on
            // whatever Receipts holds at that moment.
            IsInitialized = true;
            
            await InitReceipts().ConfigureAwait(false);
        }

        /// <summary>
        /// Null until Initialize; RestoreTransactionsFromUserId returns false while it is unset.
        /// </summary>
        public TransactionReceipt.OSType? OperatingSystem { get; set; }

        private async Task InitReceipts()
        {

            try
            {
                // A failed load is swallowed and keeps the previous list; a null result becomes an
                // empty list below, so this method never leaves Receipts null. A successful load
                // replaces the list object.
                List<TransactionReceipt> list = await TransactionReceipt.GetAsync().ConfigureAwait(false);
                Receipts = list;
            }catch(Exception) { }
            
            if (Receipts == null)
                Receipts = new List<TransactionReceipt>();
        }

        public TransactionReceipt FindReceipt(string purchaseToken)
        {
            // Matches either the receipt id or the raw purchase data and returns the first match
            // in list order, or null.
            foreach(TransactionReceipt r in Receipts)
            {
                if (r.ReceiptId == purchaseToken || r.PurchaseData == purchaseToken)
                    return r;
            }

            return null;
        }

        public List<TransactionReceipt> Receipts { get; set; }

        public async Task SaveReceipt(TransactionReceipt receipt)
        {
            // Clearing IsSaved before the local save puts the receipt in the pending batch that
            // ProcessReceiptQueue posts right after.
            receipt.IsSaved = false;

            await receipt.SaveAsync().ConfigureAwait(false);

            Receipts.Add(receipt);
            await ProcessReceiptQueue().ConfigureAwait(false);
        }

        public async Task ProcessReceiptQueue()
        {
            LogManager.Current.Log("Begin ProcessReceiptQueue");
            if (!IsInitialized)
            {
                LogManager.Current.Log("Abort ProcessReceiptQueue - not initialized");
                return;
            }
            
            try
            {
                // Pending means not yet acknowledged as saved by the server or not yet validated;
                // a receipt stays pending until both flags are set.
                var transactionList = Receipts.FindAll(item => !item.IsSaved || !item.IsValidated);
                if (transactionList.Count > 0)
                {
                    var apiTransactionConfig = ConfigurationManager.Current.Config.Api.Transaction;

                    JObject root = new JObject();
                    // The body holds the OS as an integer and the pending receipts, both under
                    // names taken from configuration.
                    root.SetProperty(apiTransactionConfig.OSParameter, (int)OperatingSystem);
                    root.SetProperty(apiTransactionConfig.TransactionsParameter, transactionList);

                    var result = await Transaction.PostAsync(JsonConvert.SerializeObject(root)).ConfigureAwait(false);
                    var saveList = new List<TransactionReceipt>();
                    if (result != null)
                    {
                        // Each array lists transaction ids; ids are trimmed and matched only
                        // against the pending receipts, so unknown ids are ignored.
                        var savedData = result.GetProperty(apiTransactionConfig.Mapping.TransactionsSaved) as JArray;
                        var invalidData = result.GetProperty(apiTransactionConfig.Mapping.TransactionsInvalid) as JArray;
                        var validData = result.GetProperty(apiTransactionConfig.Mapping.TransactionsValid) as JArray;

                        // For pending A and B with a reply of saved [A], valid [A], invalid [B], A
                        // ends saved and valid, while B is validated as invalid but stays unsaved
                        // and so is posted again next run.
                        if (savedData != null)
                        {
                            foreach (var saved in savedData)
                            {
                                string transactionId = saved.ToStringTrim();
                                TransactionReceipt s = transactionList.Find(t => t.TransactionId == transactionId);
                                if (s != null)
                                {
                                    s.IsSaved = true;
                                    if (!saveList.Contains(s))
                                        saveList.Add(s);
                                }
                            }
                        }

                        if (validData != null)
                        {
                            foreach (var valid in validData)
                            {
                                string transactionId = valid.ToStringTrim();
                                TransactionReceipt s = transactionList.Find(t => t.TransactionId == transactionId);
                                if (s != null)
                                {
                                    s.IsValid = true;
                                    s.IsValidated = true;
                                    if (!saveList.Contains(s))
                                        saveList.Add(s);
                                }
                            }
                        }

                        // Invalid ids are applied last, so an id in both the valid and invalid
                        // lists ends up invalid.
                        if (invalidData != null)
                        {
                            foreach (var invalid in invalidData)
                            {
                                string transactionId = invalid.ToStringTrim();
                                TransactionReceipt s = transactionList.Find(t => t.TransactionId == transactionId);
                                if (s != null)
                                {
                                    s.IsValid = false;
                                    s.IsValidated = true;
                                    if (!saveList.Contains(s))
                                        saveList.Add(s);
                                }
                            }
                        }

                        // saveList holds each changed receipt once, so a receipt named in several
                        // lists is persisted once; with a null reply nothing is persisted.
                        foreach(var item in saveList)
                        {
                            await item.SaveAsync().ConfigureAwait(false);
                        }
                    }

                    LogManager.Current.Log("Start Validating Ad Free");
                    // Runs whenever there was a pending batch, even if the reply was null.
                    Settings.Current.CheckAdFree();
                    Settings.Current.ResetWebApplications();
                }
            }
            catch(Exception ex)
            {
                // Any error, from the post or a save, is only logged; flags already changed in
                // memory stay changed.
                LogManager.Current.Log("Error ProcessReceiptQueue() Exception: " + ex.Message, true);
            }
        }

        public async Task<bool> RestoreTransactionsFromUserDetails()
        {
            bool returnValue = false;

            // Only a logged-in user with a UserId is restored, from the cached user detail under
            // the configured key; otherwise the result is false without any work.
            if (Settings.Current.IsLoggedIn)
            {
                if (Settings.Current.UserId != null)
                {
                    var apiUserConfig = ConfigurationManager.Current.Config.Api.User;
                    JArray transactions = Settings.Current.UserDetail?.GetProperty(apiUserConfig.Transactions) as JArray;
                    returnValue = await RestoreTransactions(transactions).ConfigureAwait(false);
                }
            }

            return returnValue;
        }

        public async Task<bool> RestoreTransactionsFromUserId(string userGuid)
        {
            bool returnValue = false;

            var os = OperatingSystem;

            // Proceeds when either a current UserId or a non-empty guid is present, and only once
            // an OS is known; the request sends the guid exactly as passed.
            if (Settings.Current.UserId != null || !userGuid.IsEmpty())
            {
                if (os.HasValue)
                {

                    var apiTransactionConfig = ConfigurationManager.Current.Config.Api.Transaction;
                    var apiUserConfig = ConfigurationManager.Current.Config.Api.User;

                    JObject root = new JObject();
                    root.SetProperty(apiTransactionConfig.OSParameter, (int)os.Value);
                    root.SetProperty(apiUserConfig.UserGuidValueMap, userGuid);

                    LogManager.Current.Log($"Restore previous transaction by GUID {userGuid}");
                    try
                    {
                        // A null reply becomes an empty object, so the transactions lookup yields
                        // null and the restore reports no change.
                        JObject transactionItem = await Transaction.PostAsync(JsonConvert.SerializeObject(root)).ConfigureAwait(false) ?? new JObject();
                        JArray transactions = transactionItem.GetProperty(apiUserConfig.Transactions) as JArray;

                        returnValue = await RestoreTransactions(transactions).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Failures here, including one thrown from ToObject inside
                        // RestoreTransactions, call UserDetails.Cancel, are logged, and leave the
                        // result false.
                        UserDetails.Cancel();
                        LogManager.Current.Log("RestoreTransactions() Exception: " + ex.Message, true);
                    }
                }
            }

            return returnValue;
        }

        private async Task<bool> RestoreTransactions(JArray transactions)
        {
            var changed = false;

            if(transactions != null)
            {
                foreach (var transactionItem in transactions)
                {
                    // ToObject sits outside the per-item try, so a malformed item ends the whole
                    // restore and its exception reaches the caller.
                    TransactionReceipt newReceipt = transactionItem.ToObject<TransactionReceipt>();
                    List<TransactionReceipt> existingReceipts = null;
                    try
                    {
                        // Every local receipt with the same TransactionId takes the server's
                        // expiration and validity and is marked saved; IsValidated is left as it
                        // was.
                        existingReceipts = Receipts.FindAll(item => item.TransactionId == newReceipt.TransactionId);
                        if (existingReceipts != null && existingReceipts.Count > 0)
                        {
                            foreach (TransactionReceipt item in existingReceipts)
                            {
                                item.IsSaved = true;
                                item.ExpirationDate = newReceipt.ExpirationDate;
                                item.IsValid = newReceipt.IsValid;
                                await item.SaveAsync().ConfigureAwait(false);
                            }
                        }
                        else
                        {
                            // An unknown transaction is stored as already saved, so it is not
                            // posted back, and gets the current user only if it has no UserId of
                            // its own.
                            newReceipt.IsSaved = true;
                            if (Settings.Current.UserId != null)
                            {
                                if (newReceipt.UserId == null)
                                    newReceipt.UserId = Settings.Current.UserId;
                            }
                            await newReceipt.SaveAsync().ConfigureAwait(false);
                            Receipts.Add(newReceipt);
                        }

                        // Set for each item stored without error; a failed save is logged and the
                        // loop moves on to the next item.
                        changed = true;
                    }
                    catch(Exception ex)
                    {
                        LogManager.Current.Log("Error saving restore receipt: " + ex.Message, true);
                    }
                }

                if (changed)
                {
                    // The Settings refresh and the Restored event happen once per restore, not per
                    // item.
                    Settings.Current.CheckAdFree();
                    Settings.Current.ResetWebApplications();
                    OnRestored(EventArgs.Empty);
                }
            }

            return changed;
        }

        /// <summary>
        /// Update the UserId for any receipt that does not have one set - first login/registration
        /// </summary>
        /// <returns>Task</returns>
        public async Task UpdateUserId()
        {
            try
            {
                LogManager.Current.Log("Updating UserId for transactions");
                if (Settings.Current.IsLoggedIn && Settings.Current.UserId != null)
                {
                    //Get All Non Saved Transactions or Transactions without a UserId
                    List<TransactionReceipt> transactionList = await TransactionReceipt.AsAsyncQueryable().Where(item => !item.IsSaved || item.UserId == null).ToListAsync().ConfigureAwait(false);
                    bool processQueue = false;

                    if (transactionList != null)
                    {
                        foreach (var item in transactionList)
                        {
                            // The query reads stored receipts, not the in-memory list; every
                            // match, including an unsaved one that already had a UserId, gets the
                            // current UserId and is marked unsaved so the next queue run posts it.
                            item.UserId = Settings.Current.UserId;
                            item.IsSaved = false;

                            await item.SaveAsync().ConfigureAwait(false);
                            LogManager.Current.Log("Transaction " + item.TransactionId + " saved");
                            processQueue = true;
                        }
                    }

                    if (processQueue)
                    {
                        try
                        {
                            // Receipts is reloaded before the queue runs, since the updated items
                            // came from a separate query rather than from the in-memory list;
                            // errors in either step are ignored here.
                            await InitReceipts().ConfigureAwait(false);
                            await ProcessReceiptQueue().ConfigureAwait(false);
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch(Exception ex)
            {
                LogManager.Current.Log("Error updating user id: " + ex.Message, true);
            }
        }

    }
}
