/*
 * Links a device game account with a Kong login. KongAccountLinkHandler, a lazily created
 * singleton, waits for the Kong API object, queues callers until it is ready or has failed, and
 * keeps a persisted list of blocked link ids. After GameStarted it watches Kong login changes.
 * Logging out clears the Kong override and reloads. Logging in either switches straight to the
 * Kong account or asks the server for the account's internal details, which may start a link
 * dialog through KongLinkProcess and end in a switch, a reload with a success message, or a
 * message box.
 */
namespace CrusadersGame.Kong
{
    using Engine.Core;
    using Engine.Dialogs;
    using Engine.UserLogin;
    using Engine.Utilities;
    using GameScreen;
    using MiniJSON;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using User;

    public class KongAccountInfo
    {
        public long KongUserID;
        public string AuthToken;
        public string Name;
    }

    /// <summary>
    /// Parsed server details for a Kong login. UserID comes from kong_internal_id_linked,
    /// UnlinkedUserID from kong_internal_id, and LinkedFrom lists further related ids.
    /// </summary>
    public class KongInternalAccountInfo
    {
        public bool CanLinkMobileToKong = false;
        public bool CanLinkKongToMobile = false;
        public string UserID;
        public string UnlinkedUserID;
        public List<string> LinkedFrom;
        public Dictionary<string, Dictionary<string, object>> OtherAccountInfo;
        public int Idols = 0;


        /// <summary>
        /// Collects the detail entries of every related id: each LinkedFrom id, then UserID and
        /// UnlinkedUserID, skipping ids without an entry. Keying by id collapses duplicates, so
        /// when UserID equals UnlinkedUserID only one entry is returned. LinkedFrom and
        /// OtherAccountInfo must already be set, as the server callback does.
        /// </summary>
        public List<Dictionary<string, object>> GetLinkedAccounts()
        {
            Dictionary<string, Dictionary<string, object>> accounts = new Dictionary<string, Dictionary<string, object>>();

            foreach (string id in this.LinkedFrom)
            {
                if (this.OtherAccountInfo.ContainsKey(id))
                {
                    accounts[id] = this.OtherAccountInfo[id];
                }

            }
            if (this.OtherAccountInfo.ContainsKey(this.UserID))
            {
                accounts[this.UserID] = this.OtherAccountInfo[this.UserID];
            }

            if (this.OtherAccountInfo.ContainsKey(this.UnlinkedUserID))
            {
                accounts[this.UnlinkedUserID] = this.OtherAccountInfo[this.UnlinkedUserID];
            }

            return accounts.Values.ToList();
        }
    }

    public class KongAccountLinkHandler
    {
        #region Singleton
        private static volatile KongAccountLinkHandler _instance;
        private static object _lock = new Object();
        public KongAccountLinkHandler()
        {
            // Field initialisers run before this body, so blockedLinkIds already exists when the
            // cached list is loaded. Only string items of a JSON array are kept, and a missing
            // file or other JSON leaves the list empty.
            string blockedLinkInfo = LocalFiles.Instance.GetFileContentsFromCache("blocked_link.json");
            if (blockedLinkInfo != null)
            {
                object blockedInfo = Json.Deserialize(blockedLinkInfo);
                if (blockedInfo is List<object>)
                {
                    foreach (object link in (List<object>)blockedInfo)
                    {
                        if (link is string)
                        {
                            this.blockedLinkIds.Add((string)link);
                        }

                    }
                }
            }

            // The API may be absent, which fails at once, or already ready, which takes the game
            // object now. If it is still starting, readiness is awaited through the game object's
            // OnAPIReady event, and having no game object to listen on also counts as failure.
            KongregateAPI api = KongregateAPI.GetAPI();

            if (api == null)
            {
                this.KongAPIFailed();
                return;
            }

            if (api.IsReady())
            {
                SetKongGameObject();    
            }
            else
            {
                UnityEngine.GameObject go = UnityEngine.GameObject.Find("KongregateGameObject");
                KongregateGameObject kongGameObject = go != null ? go.GetComponent<KongregateGameObject>() : null;

                if (kongGameObject != null)
                {
                    kongGameObject.OnAPIReady += SetKongGameObject;
                }
                else
                {
                    this.KongAPIFailed();
                }
            }
        }
        public static KongAccountLinkHandler Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new KongAccountLinkHandler();
                        }
                    }
                }
                return _instance;
            }
        }
        #endregion

        public List<string> BlockedLinkIds
        {
            get
            {
                return this.blockedLinkIds;
            }
        }

        /// <summary>
        /// Failure is final. Every queued waiter is called with null, the queue is emptied, and
        /// later WaitForKongAPI calls get null at once.
        /// </summary>
        private void KongAPIFailed()
        {
            Error("Failed to get API");
            this.apiFailed = true;
            foreach(Action<KongregateGameObject> kongApiReady in this.kongApiReadyCallbacks)
            {
                kongApiReady(null);
            }

            this.kongApiReadyCallbacks.Clear();
        }

        #region KongAPI management and readyness polling

        /// <summary>
        /// Runs during construction or from OnAPIReady. On success it unhooks itself, marks the API
        /// ready and hands the game object to every queued waiter. If the object cannot be found,
        /// it takes the failure path instead.
        /// </summary>
        private void SetKongGameObject()
        {
            this.kong = GetGameObject();
            if (this.kong != null)
            {
                Log("API Ready");

                kong.OnAPIReady -= SetKongGameObject;
                this.apiReady = true;
                foreach (Action<KongregateGameObject> kongApiReady in this.kongApiReadyCallbacks)
                {
                    kongApiReady(this.kong);
                }

                this.kongApiReadyCallbacks.Clear();
            }
            else
            {
                this.KongAPIFailed();
            }
        }

        /// <summary>
        /// Returns the component only when the API exists, reports ready and the scene object is
        /// found; otherwise it returns null.
        /// </summary>
        private static KongregateGameObject GetGameObject()
        {
            KongregateAPI api = KongregateAPI.GetAPI();
            if (api == null || !api.IsReady())
            {
                return null;
            }

            UnityEngine.GameObject go = UnityEngine.GameObject.Find("KongregateGameObject");

            if (go != null)
            {
                return go.GetComponent<KongregateGameObject>();
            }

            return null;
        }

        /// <summary>
        /// Calls back immediately once the outcome is known, passing the game object on success or
        /// null on failure. Otherwise it queues the callback for SetKongGameObject or KongAPIFailed
        /// to run. A null callback is ignored.
        /// </summary>
        public void WaitForKongAPI(Action<KongregateGameObject> kongApiReady)
        {
            if (this.apiReady)
            {
                if (kongApiReady != null)
                {
                    kongApiReady(this.kong);
                }
            }
            else if (this.apiFailed)
            {
                if (kongApiReady != null)
                {
                    kongApiReady(null);
                }
            }
            else if (kongApiReady != null)
            {
                this.kongApiReadyCallbacks.Add(kongApiReady);
            }
        }

        public KongregateGameObject Kong
        {
            get
            {
                return this.kong;
            }
        }

        public KongregateAPI API
        {
            get
            {
                return this.api;
            }
        }
        #endregion KongAPI monitoring section

        #region Kong Account Info and Linking
        /// <summary>
        /// Asks the server for the internal account behind a Kong login and passes the parsed
        /// result to callback. Before the API is ready, the callback gets null at once and no
        /// request is made.
        /// </summary>
        public void GetKongInternalAccountInfo(KongAccountInfo info, Action<KongInternalAccountInfo> callback)
        {
            if (!this.apiReady)
            {
                if (callback != null)
                {
                    callback(null);
                }
                return;
            }

            Log("Requesting kong " + info.KongUserID);
            ServerRequests.Instance.GetKongAccountForMobile(info.KongUserID, info.AuthToken, (Dictionary<string, object> details) => { GetKongInternalAccountInfoCallback(details, callback); });
        }

        /// <summary>
        /// The callback always runs once. It receives null unless the reply reports both success
        /// and has_account, and a failed request is told apart from a missing account only in the
        /// log.
        /// </summary>
        private static void GetKongInternalAccountInfoCallback(Dictionary<string, object> details, Action<KongInternalAccountInfo> callback)
        {
            Log("GetKongAccountForMobileCall came back...");
            KongInternalAccountInfo info = null;

            if (details != null && SafeRead.Bool(details, "success"))
            {
                if (details.ContainsKey("has_account") && SafeRead.Bool(details, "has_account"))
                {
                    info = new KongInternalAccountInfo();
                    info.CanLinkMobileToKong = SafeRead.Bool(details, "can_link_mobile_to_kong");
                    info.CanLinkKongToMobile = SafeRead.Bool(details, "can_link_kong_to_mobile");
                    info.UnlinkedUserID = SafeRead.GetString(details, "kong_internal_id");
                    info.UserID = SafeRead.GetString(details, "kong_internal_id_linked");
                    Log("... has account " + info.UserID + "(" + info.UnlinkedUserID + "), m2k: " + info.CanLinkMobileToKong + ",   k2m: " + info.CanLinkKongToMobile);
                    if (details.ContainsKey("linked_from_user_ids"))
                    {
                        info.LinkedFrom = SafeRead.ListString(details, "linked_from_user_ids");
                    }
                    else
                    {
                        info.LinkedFrom = new List<string>();
                    }

                    info.OtherAccountInfo = new Dictionary<string, Dictionary<string, object>>();

                    Dictionary<string, object> allInfo;
                    if (details.ContainsKey("account_info"))
                    {
                        allInfo = SafeRead.DictStrObj(details, "account_info");

                        // Idols are read only from the entry for the linked UserID.
                        if (allInfo.ContainsKey(info.UserID))
                        {
                            Dictionary<string, object> subInfo = SafeRead.DictStrObj(allInfo, info.UserID);
                            if (subInfo.ContainsKey("idols"))
                            {
                                info.Idols = SafeRead.Int(subInfo, "idols");
                            }
                        }
                    }
                    else
                    {
                        allInfo = new Dictionary<string, object>();
                    }

                    // Every account_info entry is copied, not just the linked one, so
                    // GetLinkedAccounts can look up each related id.
                    foreach (string key in allInfo.Keys)
                    {
                        info.OtherAccountInfo.Add(key, SafeRead.DictStrObj(allInfo, key));
                    }
                }
                else
                {
                    Log("...No account in GetKongAcountForMobile Call");
                }
            }
            else
            {
                Error("...Problem making GetKongAccountForMobile call!!");
            }

            if (callback != null)
            {
                callback(info);
            }
        }
        #endregion Kong Account Info Section

        #region Kong Account Linking Correction (and switching), based on internal info
        public CrusadersGameController Controller
        {
            get
            {
                return this.controller;
            }
        }

        /// <summary>
        /// Hooks login tracking once, and only when the API is ready and a device user is logged
        /// in. isGameStarted is set only after those checks pass, so an early or non-device call
        /// leaves a later call free to hook in.
        /// </summary>
        public void GameStarted(CrusadersGameController controller)
        {
            if (!this.apiReady)
            {
                return;
            }
            if (isGameStarted)
            {
                return;
            }

            GameUser currentUser = LoginManager.Instance.LoggedInUser;
            if (!(currentUser is DeviceUser))
            {
                return;
            }

            this.currentUser = (DeviceUser)currentUser;

            this.isGameStarted = true;
            this.userData = controller.UserData;
            this.controller = controller;

            this.kong.OnLoginStateChanged += LoginStateChanged;
        }

        /// <summary>
        /// Runs on each Kong login change. Leaving the Kong account records which Kong user left
        /// and when, drops the override and reloads through DoPauseUnsafeAction. Logging in
        /// switches at once when the device user's DeviceAccountUserID differs from its
        /// DeviceAccountUnlinkedUserID. Otherwise a new session, meaning no previous login or a
        /// changed auth token, triggers the internal info request, and a repeat of the same token
        /// does nothing.
        /// </summary>
        void LoginStateChanged(KongLoginState state)
        {
            Log("Login state changed: " + state);
            switch (state)
            {
                case KongLoginState.None:
                case KongLoginState.Failed:
                case KongLoginState.Guest:
                    {
                        Log("Switching to device account");
                        if (lastLogin != null)
                        {
                            lastLoggedOutUserId = lastLogin.KongUserID;
                            // The time is stored on the GetTimer()/1000 scale so that
                            // KongInternalInfo can compare it with a later login.
                            lastLogOutTime = Utils.GetTimer() / 1000L;
                            lastLogin = null;
                        }
                        currentUser.ClearKongOverride();
                        controller.Game.DoPauseUnsafeAction(Reload);
                    } break;
                case KongLoginState.User:
                {
                        if (this.currentUser.DeviceAccountUserID != this.currentUser.DeviceAccountUnlinkedUserID)
                        {
                            SwitchToKongAccount();
                        }
                        else if (this.lastLogin == null || kong.AuthToken != this.lastLogin.AuthToken)
                        {
                            this.lastLogin = kong.GetCurrentAccountInfo();
                            this.GetKongInternalAccountInfo(this.lastLogin, KongInternalInfo);
                        }
                } break;
            };
        }

        void Reload()
        {
            controller.Game.ClearAndReload(true);
        }

        void SwitchToKongAccount()
        {
            Log("Switching to kong account");
            currentUser.SetKongOverride(kong.UserID, kong.AuthToken);
            controller.Game.DoPauseUnsafeAction(Reload);
        }



        /// <summary>
        /// Offers a link only when the server allows linking mobile to Kong and no link process is
        /// running; otherwise it switches straight to the Kong account. immediate is true when the
        /// same Kong user logged out fewer than 120 units ago on the GetTimer()/1000 scale: out at
        /// 1000 and back at 1090 gives 90, so the link is immediate.
        /// </summary>
        void KongInternalInfo(KongInternalAccountInfo info)
        {
            Log("Got internal info " + (info != null));

            this.lastInternalInfo = null;
            bool offerLink = (info != null && info.CanLinkMobileToKong && !linkProcess.Running);

            if (offerLink)
            {
                bool immediate = this.lastLoggedOutUserId == lastLogin.KongUserID && (Utils.GetTimer() / 1000L) - this.lastLogOutTime < 120L;
                linkProcess.Start(this.currentUser, this.controller, this.lastLogin, info, true, immediate, LinkCallback);
            }
            else
            {
                SwitchToKongAccount();
            }
        }

        /// <summary>
        /// Maps the dialog outcome. NoLink switches to Kong. Linking mobile to Kong reloads and
        /// shows a success message during the reload. Linking Kong to mobile shows a message,
        /// pausing any active tutorial until it closes. Exceptions are logged and swallowed so a
        /// failing step cannot escape the callback.
        /// </summary>
        void LinkCallback(KongLinkProcess.LinkDialogResults results)
        {
            try
            {
                switch (results)
                {
                    case KongLinkProcess.LinkDialogResults.NoLink:
                        {
                            Log("...switching");
                            SwitchToKongAccount();
                        }
                        break;

                    case KongLinkProcess.LinkDialogResults.LinkMobileToKong:
                        {
                            controller.Game.DoPauseUnsafeAction(ReloadWithSuccessMessage);
                        }
                        break;
                    case KongLinkProcess.LinkDialogResults.LinkKongToMobile:
                        {
                            if (controller != null && controller.TutorialActive)
                            {
                                controller.TutorialController.PauseForDialog();
                            }

                            CrusadersGame.Dialogs.GameDialogs.Instance.ShowPrettyMessageBox(Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey("link_kong_to_mobile_success"), string.Empty, "OK", DialogClosed);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                Log("UHOH: " + e.ToString());
                Log(e.StackTrace);
            }
        }

        void ReloadWithSuccessMessage()
        {
            controller.Game.ClearAndReload(true, ShowSuccessMessage);
        }

        private void DialogClosed(bool notUsed)
        {
            if (controller != null && controller.TutorialActive)
            {
                controller.TutorialController.ResumeAfterDialog();
            }
        }

        Action continueUserReload;

        /// <summary>
        /// ClearAndReload hands over the rest of the reload as continueUserReload. It is held until
        /// the success dialog closes, so the reload finishes only after the user dismisses the
        /// dialog.
        /// </summary>
        void ShowSuccessMessage(Action continueUserReload)
        {
            this.continueUserReload = continueUserReload;
            CrusadersGame.Dialogs.GameDialogs.Instance.ShowPrettyMessageBox(Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey("link_mobile_to_kong_success"), string.Empty, "OK", SuccessMessageClosed);
        }

        private void SuccessMessageClosed(bool notUsed)
        {
            if (this.continueUserReload != null)
            {
                this.continueUserReload();
            }
        }
        #endregion Kong Account Linking Correction section

        public static void Log(string log)
        {
            UnityEngine.Debug.Log("KongAccountLinking: " + log);
        }

        public static void Error(string log)
        {
            UnityEngine.Debug.LogWarning("KongAccountLinking: Error: " + log);
        }

        /// <summary>
        /// Adds an id once and rewrites the whole list to blocked_link.json, the file the
        /// constructor reads. A duplicate changes nothing and skips the write.
        /// </summary>
        public void AddBlockedLinkId(string id)
        {
            if (!this.blockedLinkIds.Contains(id))
            {
                this.blockedLinkIds.Add(id);
                LocalFiles.Instance.SaveFileContentsToCache("blocked_link.json", MiniJSON.Json.Serialize(this.blockedLinkIds));
            }
        }

        /// <summary>
        /// Removing an absent id does nothing and writes nothing.
        /// </summary>
        public void RemoveBlockedLinkId(string id)
        {
            if (this.blockedLinkIds.Contains(id))
            {
                this.blockedLinkIds.Remove(id);
                LocalFiles.Instance.SaveFileContentsToCache("blocked_link.json", MiniJSON.Json.Serialize(this.blockedLinkIds));
            }
        }

        List<string> blockedLinkIds = new List<string>();
        /// <summary>
        /// Waiters queued until readiness is settled. The queue is emptied when the API turns ready
        /// or fails.
        /// </summary>
        List<Action<KongregateGameObject>> kongApiReadyCallbacks = new List<Action<KongregateGameObject>>();
        /// <summary>
        /// While neither flag is set, the outcome is still pending.
        /// </summary>
        bool apiFailed = false;
        bool apiReady = false;
        KongregateGameObject kong;
        KongregateAPI api;
        DeviceUser currentUser;

        KongLinkProcess linkProcess = new KongLinkProcess();

        bool isGameStarted = false;
        UserData userData;
        CrusadersGame.GameScreen.CrusadersGameController controller;

        /// <summary>
        /// The Kong session seen at the last login. It is cleared on logout, and its auth token
        /// decides whether a login event is new.
        /// </summary>
        KongAccountInfo lastLogin = null;
        long lastLogOutTime = 0L;
        /// <summary>
        /// The Kong user id and time of the last logout, used for the immediate-link check.
        /// </summary>
        long lastLoggedOutUserId = 0L;
        KongInternalAccountInfo lastInternalInfo = null;
    }
}
