/*
 * Builds and sends the game's server calls through one shared ServerRequests object. Each public
 * method starts from ValidatedRequest, which stamps the call name and the current language, user
 * id and hash from GameSettings. The method then adds its own variables and hands the request to
 * MakeBuiltRequest with a waiting text and a float, and the reply goes through ParseAndCallBack to
 * the caller's callback. Several chest and quest calls attach an md5 checksum built from their
 * input plus a fixed string. The constructor installs GenericErrorCallback as ErrorCallback, which
 * shows dialogs for some error replies and can restart the mobile session, while ReportException
 * holds back repeated reports of the same text.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Engine;
using Engine.Core;
using Engine.Dialogs;
using Engine.Network;
using Engine.Utilities;
using CrusadersGame.User;
using CrusadersGame.Defs;
using MiniJSON;

namespace CrusadersGame
{
	/// <summary>
	/// Singleton derived from ServerRequestsBase; get it through Instance, since the constructor is
	/// private.
	/// </summary>
	public class ServerRequests : ServerRequestsBase
	{		
		/// <summary>
		/// Volatile, so a thread that sees a non-null reference in the unlocked first check of
		/// Instance sees a fully constructed object.
		/// </summary>
		private static volatile ServerRequests _instance;
		/// <summary>
		/// Lock object that guards only the creation of _instance; the call methods themselves take
		/// no lock.
		/// </summary>
		private static object _lock = new System.Object();
		/// <summary>
		/// Maps the md5 of an exception text to the Utils.GetTimer value, cast to int, from the
		/// last time that text was sent; ReportException uses it to suppress repeats.
		/// </summary>
		protected Dictionary<string, int> exceptionTimesByHash = new Dictionary<string, int>();
		/// <summary>
		/// Maps the same md5 key to how many times the text was reported since it was last sent;
		/// ReportException sets it back to 0 after each send.
		/// </summary>
		protected Dictionary<string, int> numExceptionsByHash = new Dictionary<string, int>();

		/// <summary>
		/// The outdated-instance dialog that is open now, or null; GenericErrorCallback opens a new
		/// one only while this is null, and ReinitializeMobileSession clears it.
		/// </summary>
		private Dialog invalidInstanceMessage;
		
		private ServerRequests()
		{			
			// Failures reported by the base class go to GenericErrorCallback unless a caller
			// replaces ErrorCallback.
			ErrorCallback = GenericErrorCallback;			
		}		

	    public static ServerRequests Instance
	    {
	        get 
	        {
	          // Double-checked locking: the outer test skips the lock once the instance exists,
	          // and the inner test stops two threads that both saw null from each creating one.
	          if (_instance == null) 
	          {
	          	lock (_lock) 
	          	{
		            if (_instance == null) 
		            {
		              _instance = new ServerRequests();
		            }
		        }
	          }
	      
	          return _instance;
	        }
	    }
		
		/// <summary>
		/// Common start of every call here: returns a fresh JSONRequest with the call name plus
		/// language_id, user_id and hash read from GameSettings at this moment, each turned into
		/// text by joining with an empty string. Callers may overwrite these keys afterwards, as
		/// LinkKongAccountForMobile does with user_id and hash.
		/// </summary>
		protected JSONRequest ValidatedRequest(string call)
		{
			JSONRequest request = new JSONRequest();
			request.Variables["call"] = call;
			request.Variables["language_id"] = "" + GameSettings.LanguageID;
			request.Variables["user_id"] = "" + GameSettings.UserID;
			request.Variables["hash"] = "" + GameSettings.Hash;
			
			return request;
		}
		
		/// <summary>
		/// Looks the user up by the platform identity held in GameSettings (platform user id,
		/// platform id and social local user id), in addition to the usual identity fields.
		/// </summary>
		public void GetUserDetailsFromPlatformIDCall(RequestResponse callback)
		{			
			JSONRequest request = ValidatedRequest("getuserdetailsfromplatformid");	
			request.Variables["platform_user_id"] = ""+GameSettings.PlatformID;
            request.Variables["platform_id"] = "" + GameSettings.Platform;
            request.Variables["social_local_user_id"] = "" + GameSettings.SocialLocalUserId;

            // The second argument is the localized waiting text and the third a float, both passed
            // on to MakeBuiltRequest; most calls here pass 1.5f or 2f.
            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_getting_user"), 1.5f);
		}
		
		/// <summary>
		/// Sends the kong user id and auth token; a null token becomes an empty string through the
		/// concatenation.
		/// </summary>
		public void GetKongDetails(long kongUserId, string kongAuthToken, RequestResponse callback)
		{			
			JSONRequest request = ValidatedRequest("getkongdetails");		
			request.Variables["kong_user_id"] = "" + kongUserId;
			request.Variables["kong_auth_token"] = "" + kongAuthToken;

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_getting_kong_info"), 1.5f);
		}

		/// <summary>
		/// Sends the purchase data and signature together with the platform identity; it passes 0f
		/// as the float argument, unlike most calls here.
		/// </summary>
		public void VerifyMobilePurchase(string purchaseData, string signature, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("verifypremium");		
			request.Variables["platform_user_id"] =""+ GameSettings.PlatformID;
			request.Variables["platform_id"] =""+GameSettings.Platform;
			request.Variables["purchase_data"] = ""+purchaseData;
			request.Variables["signature"] = ""+signature;

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_verify"), 0f);
		}

		/// <summary>
		/// Starts a mobile session; auth_ticket is always sent as an empty string.
		/// </summary>
		public void InitializeMobileSessionCall(RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("initializemobilesession");
			request.Variables["auth_ticket"] = "";

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_starting_session"), 1.5f);
		}

		/// <summary>
		/// Loads the user's details for the given instance key, and always asks for free-play
		/// objectives as well.
		/// </summary>
		public void GetUserDetailsCall(RequestResponse callback, long instanceKey)
		{
			JSONRequest request = ValidatedRequest("getuserdetails");	
			request.Variables["instance_key"] = ""+instanceKey;
			request.Variables["include_free_play_objectives"] = "true";

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_loading_user"), 1.5f);
		}

		/// <summary>
		/// Sends the serialized user details with a checksum the caller computes; like
		/// ReportAnalytics, it passes an empty waiting text, and it passes 0f as the float.
		/// </summary>
		public void SaveUserDetailsCall(string saveJSONString, string checksum, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("saveuserdetails");	
			request.Variables["details"] = saveJSONString;
			request.Variables["checksum"] = checksum;

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, "", 0f);
		}
		
		/// <summary>
		/// Opens count normal chests, 1 by default. The checksum is the md5 of
		/// goldPerSecond.ToString() followed by a fixed salt. gold_per_second is formatted the same
		/// way, because string concatenation calls ToString, so a value of 12.5 gives "12.5" in
		/// both fields under the current culture.
		/// </summary>
		public void GetNormalChestLoot(RequestResponse callback, double goldPerSecond, int count=1)
		{
			JSONRequest request = ValidatedRequest("getnormalchestloot");	
			request.Variables["gold_per_second"] = ""+goldPerSecond;
			request.Variables["count"] = ""+count;

			var checksum = Utils.md5(goldPerSecond.ToString() + "NORMAL_CHEST_SALT_PLACEHOLDER");
            request.Variables["checksum"] = checksum;

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_opening"), 1.5f);
            request.RetryTimes = 0;
		}

		/// <summary>
		/// Reports a finished boss area so a normal chest can be added. The checksum is the md5 of
		/// the area number's text plus a fixed salt; for example, level 25 hashes "25" followed by
		/// the salt.
		/// </summary>
		public void CheckBossCompleteChest(int level, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("addnormalchest");
			request.Variables["area_id"] = ""+level;

			var checksum = Utils.md5(level.ToString() + "BOSS_CHEST_SALT_PLACEHOLDER");
            request.Variables["checksum"] = checksum;
            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_searching_for_loot"), 1.5f);
        }

		
		/// <summary>
		/// Same request shape as GetNormalChestLoot but for rare chests, with its own salt;
		/// RetryTimes is set to 0 before MakeBuiltRequest is called.
		/// </summary>
		public void GetRareChestLoot(RequestResponse callback, double goldPerSecond, int count=1)
		{
			JSONRequest request = ValidatedRequest("getrarechestloot");			
			request.Variables["gold_per_second"] = ""+goldPerSecond;
			request.Variables["count"] = ""+count;
            request.Variables["checksum"] = Utils.md5(goldPerSecond.ToString() + "RARE_CHEST_SALT_PLACEHOLDER");
            request.RetryTimes = 0;
            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_opening"), 1.5f);
		}
		
		/// <summary>
		/// Performs a soft reset. abandon and bonusAdWatched are sent as the strings "true" or
		/// "false", playTimeMinutes as its decimal text, and free-play objectives are always
		/// requested.
		/// </summary>
		public void SoftReset(RequestResponse callback, int playTimeMinutes, bool abandon = false, bool bonusAdWatched = false)
		{
			JSONRequest request = ValidatedRequest("softreset");	
			request.Variables["include_free_play_objectives"] = "true";
			request.Variables["abandon_objective"] = abandon? "true": "false";
			request.Variables["play_time_minutes"] = ""+playTimeMinutes;
			request.Variables["ad_buff_enabled"] = bonusAdWatched? "true": "false";

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_resetting_softly"), 1.5f);
		}		
		
		/// <summary>
		/// Records the newest changelog entry the player has seen, sending the id as decimal text.
		/// </summary>
		public void SetLastChangelogSeen(int lastChangelogId, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("setlastchangelogseen");	
			request.Variables["changelog_id"] = ""+lastChangelogId;

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_hiding_changelog"), 1.5f);
		}

		/// <summary>
		/// Records the newest news item the player has seen, sending the id as decimal text.
		/// </summary>
		public void SetLastNewsSeen(int newsID, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("setlastnewsseen");	
			request.Variables["news_id"] = ""+newsID;

			request.MakeBuiltRequest((j) =>
			{
				ParseAndCallBack(j, callback);
			}, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_hiding_news"), 1.5f);
		}

	    /// <summary>
	    /// Adds GameSettings.UnlinkedUserID to the usual identity fields along with the
	    /// announcement id.
	    /// </summary>
	    public void TriggerChatAnnouncement(int announcementID, RequestResponse callback)
	    {
	        JSONRequest request = ValidatedRequest("triggerchatannouncement");
            request.Variables["unlinked_user_id"] = "" + GameSettings.UnlinkedUserID;
	        request.Variables["announcement_id"] = "" + announcementID;

	        request.MakeBuiltRequest((j) =>
	        {
	            ParseAndCallBack(j, callback);
	        }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_triggering_chat_announcement"), 2f);
	    }

		/// <summary>
		/// Sends both the campaign id and the objective id as decimal text.
		/// </summary>
		public void SetCurrentObjective(int campaignId, int objectiveId, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("setcurrentobjective");	
			request.Variables["campaign_id"] = ""+campaignId;
			request.Variables["objective_id"] = ""+objectiveId;

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_starting_objective"), 2f);
		}
	
		/// <summary>
		/// Sends no parameters beyond the identity fields.
		/// </summary>
		public void BuyJeweledChest(RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("buyjeweledchest");

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_buying"), 2f);
		}

        /// <summary>
        /// Event variant of BuyJeweledChest that adds event_id and tier, and uses the same waiting
        /// text.
        /// </summary>
        public void BuyEventJeweledChest(int eventId, int tier, RequestResponse callback)
        {
            JSONRequest request = ValidatedRequest("buyeventjeweledchest");
            request.Variables["event_id"] = "" + eventId;
            request.Variables["tier"] = "" + tier;

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_buying"), 2f);
        }

		/// <summary>
		/// The code is sent exactly as given; no trimming or case change happens here.
		/// </summary>
		public void RedeemCode(string code, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("redeemcoupon");
			request.Variables["code"] = code;

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_redeeming"), 2f);
		}

		/// <summary>
		/// The email is sent as typed; no format check is made here.
		/// </summary>
		public void SubmitNewsletterEmail(string email, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("submitnewsletteremail");
			request.Variables["email"] = email;

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_submitting_details"), 2f);
		}

		/// <summary>
		/// Uses a literal "..." as its waiting text instead of a localized define.
		/// </summary>
		public void NewsletterDialogShown(RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("newsletterdialogshown");

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, "...", 2f);
		}

		/// <summary>
		/// return_all_items is always sent as "true".
		/// </summary>
		public void GetShop(RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("getshop");
			request.Variables["return_all_items"] = "true";

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_loading_the_shop"), 2f);
		}

		/// <summary>
		/// Sends event_id and tier and reuses the shop-loading waiting text.
		/// </summary>
		public void InitializePremiumPurchaseCall(int eventID, int tier, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("initializepurchase");
			request.Variables["event_id"] = ""+eventID;
			request.Variables["tier"] = ""+tier;

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_loading_the_shop"), 2f);
		}

		/// <summary>
		/// Sends no parameters beyond the identity fields.
		/// </summary>
		public void ClaimPremium(RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("claimpremium");

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_claiming_purchased_items"), 2f);
		}

		public void GetNewDailyQuests(RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("getnewdailyquests");

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_getting_new_daily_quests"), 2f);
		}

		/// <summary>
		/// The caller's checksum string itself is not sent, only its md5, so the caller must pass
		/// the exact text whose hash is expected.
		/// </summary>
		public void CompleteDailyQuests(int quest_id, string checksum, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("completedailyquest");
			request.Variables["quest_id"] = "" + quest_id;
			request.Variables["checksum"] = Utils.md5(checksum);

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_completing_quest"), 2f);
		}

		
		/// <summary>
		/// Sends no parameters beyond the identity fields.
		/// </summary>
		public void ClaimCompensationChests(RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("claimcompensationchests");

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_getting_chests"), 2f);
		}
		
		/// <summary>
		/// Fetches one page of play history; page is sent as its decimal text.
		/// </summary>
		public void GetPlayHistory(int page, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("getPlayHistory");
			request.Variables["call"] = "getPlayHistory";
			request.Variables["page"] = "" + page;

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_getting_play_history"), 2f);
		}

		/// <summary>
		/// Opens count chests of type chestTypeId. Like the other chest calls, it checksums the
		/// goldPerSecond text with its own salt, and it sets RetryTimes to 0 before sending.
		/// </summary>
		public void OpenGenericChest(double goldPerSecond, int chestTypeId, RequestResponse callback, int count = 1)
		{
			JSONRequest request = ValidatedRequest("openGenericChest");
			request.Variables["gold_per_second"] = "" + goldPerSecond;
			request.Variables["chest_type_id"] = "" + chestTypeId;
			request.Variables["checksum"] = Utils.md5(goldPerSecond.ToString() + "GENERIC_CHEST_SALT_PLACEHOLDER");
			request.Variables["count"] = "" + count;
            request.RetryTimes = 0;
            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_opening"), 2f);
		}

		/// <summary>
		/// createIfNotFound is sent as 1 or 0, not as the "true"/"false" text that SoftReset uses.
		/// </summary>
		public void GetLinkCode(bool createIfNotFound, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("getlinkcode");
			request.Variables["create_if_not_found"] = "" + (createIfNotFound ? 1: 0);

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_getting_code"), 2f);
		}

		/// <summary>
		/// Sends the link code unchanged; LinkAccount sends it under the same key.
		/// </summary>
		public void ValidateLinkCode(string linkCode, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("validatelinkcode");
			request.Variables["link_code"] = linkCode;

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_validating_code"), 2f);
		}

		/// <summary>
		/// Sends the link code under the same link_code key as ValidateLinkCode.
		/// </summary>
		public void LinkAccount(string linkCode, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("linkaccount");
			request.Variables["link_code"] = linkCode;

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_linking"), 2f);
		}
		
		/// <summary>
		/// Sends the talent id and the target level as decimal text.
		/// </summary>
		public void BuyTalentLevel(int talentId, int level, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("buyTalentLevel");
			request.Variables["talent_id"] = ""+talentId;
			request.Variables["level"] = ""+level;

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_upgrading"), 2f);
		}

		/// <summary>
		/// Sends no parameters beyond the identity fields.
		/// </summary>
		public void RespecTalents(RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("respectalents");

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_respecing"), 2f);
		}

		/// <summary>
		/// Sends no parameters beyond the identity fields.
		/// </summary>
		public void ResetExternalIDLookup(RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("resetexternalidlookup");

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_unlinking_account"), 2f);
		}

		/// <summary>
		/// AdminAddChests and AdminAddIdols share the admincheats call name and differ only in
		/// admin_action.
		/// </summary>
		public void AdminAddChests(RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("admincheats");
			request.Variables["admin_action"] = "give_chests";

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_adding_chests"), 2f);
		}
	
		/// <summary>
		/// Same call as AdminAddChests, with admin_action set to give_idols.
		/// </summary>
		public void AdminAddIdols(RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("admincheats");
			request.Variables["admin_action"] = "give_idols";

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_adding_idols"), 2f);
		}

		/// <summary>
		/// Sends the kong id as decimal text and the game auth token unchanged.
		/// </summary>
		public void GetKongAccountForMobile(long kongUserId, string gameAuthToken, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("getkongaccountformobile");	
			request.Variables["kong_id"] = ""+kongUserId;
			request.Variables["game_auth_token"] = gameAuthToken;

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_checking_account"), 2f);
		}
		
		/// <summary>
		/// crusaderIDs is serialized by MiniJSON into a JSON array string; for example, a list of 3
		/// and 7 becomes "[3,7]".
		/// </summary>
		public void StartMission(int missionID, List<int> crusaderIDs, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("startmission");	
			request.Variables["mission_id"] = "" + missionID;
            request.Variables["crusaders"] = Json.Serialize(crusaderIDs);
			
			request.MakeBuiltRequest((j) =>
			{
				ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_generic"), 2f);
		}
	
		/// <summary>
		/// Sends only the mission id, with the generic waiting text.
		/// </summary>
		public void CompleteMission(int missionID, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("completemission");	
			request.Variables["mission_id"] = "" + missionID;
			
			request.MakeBuiltRequest((j) =>
			{
				ParseAndCallBack(j, callback);
			}, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_generic"), 2f);
		}
		
		/// <summary>
		/// Sends no parameters beyond the identity fields, with the generic waiting text.
		/// </summary>
		public void GetMissionsUpdate(RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("getmissionsupdate");
			
			request.MakeBuiltRequest((j) =>
			{
				ParseAndCallBack(j, callback);
			}, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_generic"), 2f);
		}

		/// <summary>
		/// Overwrites the user_id and hash set by ValidatedRequest with callUserId and callHash, so
		/// the request carries that account's identity instead of the one in GameSettings. The
		/// direction flag is sent as 1 or 0.
		/// </summary>
		public void LinkKongAccountForMobile(int callUserId, string callHash, long kongUserId, string gameAuthToken, bool linkingMobileToKong, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("linkkongaccountformobile");
			request.Variables["user_id"] = "" + callUserId;
			request.Variables["hash"] = "" + callHash;
			request.Variables["kong_id"] = ""+kongUserId;
			request.Variables["game_auth_token"] = gameAuthToken;
			request.Variables["linking_mobile_to_kong"] = "" + (linkingMobileToKong ? 1 : 0);

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_linking_account"), 2f);
		}

		/// <summary>
		/// Uses a fixed English waiting text instead of a localized define.
		/// </summary>
		public void QAPurchase(int premiumItemID, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("makeqapurchase");
			request.Variables["premium_item_id"] = ""+premiumItemID;

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, callback);
            }, "Testing Purchase", 2f);
		}

        /// <summary>
        /// Overload that serializes data with MiniJSON and forwards the string to the other
        /// ReportAnalytics.
        /// </summary>
        public void ReportAnalytics(string type, Dictionary<string, object> data)
        {
            ReportAnalytics(type, Json.Serialize(data));
        }

        /// <summary>
        /// specific_data is the caller's JSON string, and common_data is the serialized common
        /// properties from the user's AnalyticsHandler, read at send time. A null callback is given
        /// to ParseAndCallBack, with an empty waiting text and 5f.
        /// </summary>
        public void ReportAnalytics(string type, string data)
		{
			JSONRequest request = ValidatedRequest("reportanalytics");
			request.Variables["analytics_type"] = type;
			request.Variables["specific_data"] = data;
			request.Variables["common_data"] = Json.Serialize(
                CrusadersGame.User.UserData.Instance.AnalyticsHandler.GetCommonProps());

            request.MakeBuiltRequest((j) =>
            {
                ParseAndCallBack(j, null);
            }, "", 5f);
		}
		
		/// <summary>
		/// Crafts using an explicit crafting material id.
		/// </summary>
		public void CraftItem(int lootId, int useCraftingMaterialId, RequestResponse callback)
		{
			CraftItemInternal(lootId, useCraftingMaterialId, callback);
		}
		
		/// <summary>
		/// Crafts without a material id, so the crafting_material_id key is left out of the request
		/// entirely.
		/// </summary>
		public void CraftItem(int lootId, RequestResponse callback)
		{
			CraftItemInternal(lootId, null, callback);
		}
		
		/// <summary>
		/// Shared body of both CraftItem overloads; crafting_material_id is added only when a value
		/// was supplied.
		/// </summary>
		private void CraftItemInternal(int lootId, int? useCraftingMaterialId, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("craftItem");
			request.Variables["loot_id"] = "" + lootId;
			if (useCraftingMaterialId.HasValue)
			{
				request.Variables["crafting_material_id"] = "" + useCraftingMaterialId.Value;
			}
			request.MakeBuiltRequest((j) =>
			{
				ParseAndCallBack(j, callback);
            }, "Crafting...", 2f);
		}
		
		/// <summary>
		/// Sends the loot id as decimal text with a fixed English waiting text.
		/// </summary>
		public void DisenchantLegendary(int lootId, RequestResponse callback)
		{
			JSONRequest request = ValidatedRequest("disenchantLegendary");
			request.Variables["loot_id"] = "" + lootId;
			request.MakeBuiltRequest((j) =>
			{
				ParseAndCallBack(j, callback);
            }, "Disenchanting...", 2f);
		}
	
		/// <summary>
		/// Counts every call for the md5 of exceptionText, but sends a given text only when at
		/// least 120000 Utils.GetTimer units have passed since it was last sent. For example, if a
		/// text is reported once and sent, then reported twice more inside the window, the first
		/// call after the window sends it prefixed "(Repeated x3)".
		/// </summary>
		public void ReportException(string exceptionText, RequestResponse callback)
		{
			string key = Utils.md5(exceptionText);
			// The first sighting of a text starts its count at 0 before the increment below.
			if (!numExceptionsByHash.ContainsKey(key))
			{
				numExceptionsByHash.Add(key, 0);
			}
			++numExceptionsByHash[key];
			
			int exceptionTime;
			if (exceptionTimesByHash.ContainsKey(key))
			{
				exceptionTime = exceptionTimesByHash[key];
				// Returns without storing a new time, so the window is measured from the last
				// send, not from the last call.
				if (Utils.GetTimer() - exceptionTime < 120000)
				{
					return;
				}	
			}
			
			// Reached on the first sighting or once the window has passed; the new send time is
			// stored as an int.
			exceptionTimesByHash[key] = (int)Utils.GetTimer();
					
			JSONRequest request = ValidatedRequest("reportException");
			int numErrors = numExceptionsByHash[key];
			request.Variables["exception"] = (numErrors == 1 ? "" : "(Repeated x" + numErrors + ")\n") + exceptionText;
			request.MakeBuiltRequest((j) =>
			{
				ParseAndCallBack(j, callback);
            }, CrusadersGameDataSet.Instance.GetTextDefineByKey("server_request_waiting_message_reporting_error"), 2f);
			
			// The count is cleared once the request has been handed off, so the next prefix counts
			// only reports made after this send.
			numExceptionsByHash[key] = 0;
		}

		/// <summary>
		/// Installed as ErrorCallback, and ignores a null reply. Error code 6 shows the
		/// game_refreshed_message box. A failure_reason of exactly "Outdated instance id" shows the
		/// lost_instance_id box. The two checks run independently, so one reply can open both
		/// boxes.
		/// </summary>
		public void GenericErrorCallback(Dictionary<string, object> deserializedResponse)
		{
			if (deserializedResponse == null)
			{
				return;
			}
			else if (deserializedResponse.ContainsKey("error_code"))
			{
				if (SafeRead.Int(deserializedResponse, "error_code") == 6)
				{
					DialogManager.Instance.ShowMessageBox(CrusadersGameDataSet.Instance.GetTextDefineByKey("game_refreshed_message"), "", CrusadersGameDataSet.Instance.GetTextDefineByKey("ok_button"));
				}
			}
			if (deserializedResponse.ContainsKey("failure_reason"))
			{
				string failedReason = SafeRead.GetString(deserializedResponse, "failure_reason");
				// The null test on invalidInstanceMessage keeps repeated outdated-instance replies
				// from stacking several dialogs.
				if (failedReason == "Outdated instance id" && invalidInstanceMessage == null)
				{
                    // ReinitializeMobileSession is given to ShowMessageBox as the closing
                    // callback, together with 400 and 200.
                    invalidInstanceMessage = DialogManager.Instance.ShowMessageBox(CrusadersGameDataSet.Instance.GetTextDefineByKey("lost_instance_id"), "", CrusadersGameDataSet.Instance.GetTextDefineByKey("ok_button"), ReinitializeMobileSession, 400, 200);
				}
			}
		}
		
		/// <summary>
		/// Closing callback of the outdated-instance box. It clears the field first so a later
		/// failure can open a new box, then asks UserData to reinitialize the session; the success
		/// argument is not read.
		/// </summary>
		private void ReinitializeMobileSession(bool success)
		{
			invalidInstanceMessage = null;
			UserData.Instance.ReinitializeSession();
		}
	}
}
