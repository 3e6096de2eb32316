  /*
   * Loads game definitions into CurrentDataSet, and prefers a cached JSON copy when the server
   * confirms its checksum. LoadServerData stores the callback and checks the cache file. If that
   * file parses to a dictionary holding "checksum", it asks the server to verify it, and
   * ConfirmChecksum handles the reply. Otherwise it requests the full definitions with
   * GameDataLoaded as the handler. GameDataLoaded writes what it received back to the cache, reads
   * it into CurrentDataSet and runs the callback, so CurrentDataSet must be assigned before any
   * reply arrives.
   */
  using System;
  using System.Collections.Generic;

  using Engine.Core;
  using Engine.Utilities;

namespace Engine.Data
{
  public class GameData
  {
    private static volatile GameData _instance;
    private static object _lock = new Object();

    private GameDataSet currentDataSet;
    private Action loadedCallback;
    private Dictionary<string, Object> cachedDefinitions;
    /// <summary>
    /// When true, a passed checksum runs the callback without reading the cached definitions into
    /// CurrentDataSet.
    /// </summary>
    private bool checkSumMatchedShortcut;

    public GameData() { }

    public static GameData Instance
    {
      get
      {
        if (_instance == null)
        {
          lock (_lock)
          {
            if (_instance == null)
            {
              _instance = new GameData();
            }
          }
        }

        return _instance;
      }
    }

    public GameDataSet CurrentDataSet
    {
      get { return currentDataSet; }
      set { currentDataSet = value; }
    }

    public virtual void LoadServerData(Action callback, bool checksumShortcut = false)
    {
      // Set the callback
      this.loadedCallback = callback;
      checkSumMatchedShortcut = checksumShortcut;
      // Set only when the cache holds a checksum; in every other case a full download follows.
      bool tryLoadingLocal = false;

      // Check and see if we have some saved local stuff
      string definitionsJson = LocalFiles.Instance.GetFileContentsFromCache("cached_definitions.json");
      if (definitionsJson != null)
      {
        object savedData = MiniJSON.Json.Deserialize(definitionsJson);
        if (savedData != null)
        {
          if (savedData is Dictionary<string, object>)
          {
            cachedDefinitions = (Dictionary<string, object>)savedData;

            if (cachedDefinitions.ContainsKey("checksum"))
            {
              tryLoadingLocal = true;
              // The cached checksum is sent as a query parameter, and the reply goes to
              // ConfirmChecksum rather than GameDataLoaded.
              ServerRequestsEngine.Instance.GetDefinitionsCall(ConfirmChecksum, "&definitions_checksum=" + SafeRead.Long(cachedDefinitions, "checksum"));
            }
          }
        }
      }

      if (!tryLoadingLocal)
      {
          ServerRequestsEngine.Instance.GetDefinitionsCall(GameDataLoaded, "");
      }
    }

    public void LoadLocalData()
    {
      LoadDataFromResourceDir();
    }

    #region Data Pulling

    public void LoadDataFromResourceDir()
    {

    }

    /// <summary>
    /// JSON that fails to parse, or whose top level is not an object, returns silently and runs no
    /// callback. On success it reuses loadedCallback from the last LoadServerData call.
    /// </summary>
    public void LoadDataFromJSON(string json)
    {
      Dictionary<string, Object> dict = null;

      try
      {
        dict = MiniJSON.Json.Deserialize(json) as Dictionary<string, Object>;
      }
      catch
      {
        UnityEngine.Debug.Log("error in json!");
        dict = null;
      }

      if (dict == null)
      {
        return;
      }
      GameDataLoaded(dict);
    }

    public void ConfirmChecksum(Dictionary<string, Object> details)
    {
      // The check passes only when the key is present and true; a null reply or any other answer
      // falls back to a full download.
      if (details != null && details.ContainsKey("passed_checksum") && SafeRead.Bool(details, "passed_checksum"))
      {
        if (checkSumMatchedShortcut)
        {
          loadedCallback();
        }
        else
        {
          // The cached copy is read into the data set and then saved again by GameDataLoaded.
          GameDataLoaded(cachedDefinitions);
        }
      }
      else
      {
        ServerRequestsEngine.Instance.GetDefinitionsCall(GameDataLoaded, "");
      }
    }

    public void GameDataLoaded(Dictionary<string, Object> details)
    {
      // A null reply is ignored, and the callback is not run.
      if (details != null)
      {
        // Save the json to file so next time the user boots up, we are not pulling down all the defs
        LocalFiles.Instance.SaveFileContentsToCache("cached_definitions.json", MiniJSON.Json.Serialize(details));

        // Load in the data
        CurrentDataSet.ReadData(details);

        // Run the callback
        loadedCallback();
      }
    }

    #endregion
  }
}
