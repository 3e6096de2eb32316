/*
 * A lazily created singleton that reads and writes files in a downloaded_files folder under
 * Unity's persistent data path, which is created on first use. Cached files can carry a sibling
 * ".json" file for metadata. Read failures yield null or an empty dictionary instead of throwing,
 * except for I/O errors in ReadJSONFile.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using MiniJSON;

namespace Engine
{
	namespace Utilities
	{
		class LocalFiles
		{
			/// <summary>
			/// Replaced in the constructor by the same path built via GetDocumentsPath.
			/// </summary>
			private string cacheDir = Application.persistentDataPath + "/downloaded_files/";
			const string cacheDirName = "downloaded_files";
						
			private static volatile LocalFiles _instance;
	    	private static object _lock = new object();
			
			private LocalFiles() 
			{
				cacheDir = GetDocumentsPath() + "/downloaded_files/";
			
				bool cacheDirExists = Directory.Exists(cacheDir);
				if(!cacheDirExists)
				{
					Directory.CreateDirectory(cacheDir);
				}
			}
			
			/// <summary>
			/// Double-checked locking. The volatile field lets the first null check run without the
			/// lock while the constructor still runs once.
			/// </summary>
			public static LocalFiles Instance 
			{
				get 
				{
		      		if (_instance == null) 
					{
		          		lock(_lock) 
						{
		            	if (_instance == null)
		              		_instance = new LocalFiles();
		          		}
		      		}

		      		return _instance;
		    	}
		  	}
			
			public string CacheDir
			{
				get {
					return cacheDir;
				}
			}
			
			public static string GetDocumentsPath()
			{
				return Application.persistentDataPath;
			}
			
			/// <summary>
			/// Deletes only the top-level files, not subfolders. Any exception returns false,
			/// possibly after some files are already gone.
			/// </summary>
			public bool ClearCache()
			{
				try
				{
					var directory = new DirectoryInfo(cacheDir);
					
					foreach (var file in directory.GetFiles("*.*"))
					{
						file.Delete();
					}
					
					return true;
				} catch {}	
				
				return false;
			}
			
			
			public string GetFileContentsFromCache(string fileName)
			{
				return GetFileContents(cacheDir+fileName);	
			}
			
			
			/// <summary>
			/// Returns null both when the file is missing and when reading throws.
			/// </summary>
			private string GetFileContents(string pathToFile)
			{
				string contents = null;
				
				try {
					if (File.Exists(pathToFile))
					{
						FileStream file = new FileStream(pathToFile, FileMode.Open, FileAccess.Read);
						StreamReader reader = new StreamReader(file);
						contents = reader.ReadToEnd();
						reader.Close();
						file.Close();
					}
				} catch {
					contents = null;
				}
				
				return contents;
			}
			
			
			public byte[] GetFileBytesFromCache(string fileName)
			{
				return GetFileBytes(cacheDir+fileName);	
			}
			
			
			/// <summary>
			/// The file length is cast to int before ReadBytes.
			/// </summary>
			private byte[] GetFileBytes(string pathToFile)
			{
				byte[] contents = null;
				
				try {
					if (File.Exists(pathToFile))
					{
						FileStream file = new FileStream(pathToFile, FileMode.Open, FileAccess.Read);
						BinaryReader reader = new BinaryReader(file);
						
						long byteLength	= new FileInfo(pathToFile).Length;
					
						contents = reader.ReadBytes((int)byteLength);
						reader.Close();
						file.Close();
					}
				} catch {
					contents = null;
				}
				
				return contents;
			}
			
					
			/// <summary>
			/// FileMode.Create truncates any existing file. WriteLine adds a line terminator after
			/// the contents.
			/// </summary>
			private bool SaveFileContents(string pathToFile, string contents)
			{
				try {	
					FileStream file = new FileStream(pathToFile, FileMode.Create);
					StreamWriter writer = new StreamWriter(file);
					writer.WriteLine(contents);
					writer.Close();		
					file.Close();
					
					return true;
				} catch {
					Debug.Log("Failed to write file: "+pathToFile);
				}
				
				return false;
			}
			
			public bool SaveFileContentsToCache(string filename, string contents)
			{
				return SaveFileContents(cacheDir + filename , contents);
			}
			
			
			/// <summary>
			/// Takes a full path, unlike the cache variants, which prefix cacheDir.
			/// </summary>
			public bool SaveFileBytes(string pathToFile, byte[] bytes)
			{
				try {	
					FileStream file = new FileStream(pathToFile, FileMode.Create);
					BinaryWriter writer = new BinaryWriter(file);
					writer.Write(bytes);
					writer.Close();		
					file.Close();
					
					return true;
				} catch {
					Debug.Log("Failed to write file: "+pathToFile);
				}
				
				return false;
			}
			
			public bool SaveFileBytesToCache(string filename, byte[] bytes)
			{
				return SaveFileBytes(cacheDir + filename , bytes);
			}
			
			/// <summary>
			/// The metadata lives beside the cached file, e.g. "icon.png" uses "icon.png.json" in
			/// the cache folder.
			/// </summary>
			public Dictionary<string, object> GetCachedFileMetaData(string cachedFileName)
			{
				return ReadJSONFile(cachedFileName + ".json");
			}
			
			public void SaveCachedFileMetaData(string cachedFileName, Dictionary<string, object> fileData)
			{
				SaveJSON(cachedFileName + ".json", fileData);
			}
			
		
			
			/// <summary>
			/// A missing file or a parse exception gives an empty dictionary. A top level that is
			/// not a JSON object makes the as cast yield null. The file read sits outside the try,
			/// so I/O exceptions propagate.
			/// </summary>
			public Dictionary<string, object> ReadJSONFile(string filename) 
			{
				Dictionary<string, object> readData = new Dictionary<string, object>();
				
				string pathToFile = cacheDir + filename;
				
				if (File.Exists(pathToFile))
				{
					FileStream file = new FileStream(pathToFile, FileMode.Open, FileAccess.Read);
					StreamReader reader = new StreamReader(file);
					string fileString = reader.ReadToEnd();
					reader.Close();
					file.Close();
			
					try {	
						readData = Json.Deserialize(fileString) as Dictionary<string, object>;
					} catch {
						readData = new Dictionary<string, object>();
					}
				}
				
				return readData;
			}
			
			
			/// <summary>
			/// The bool result of the save is discarded, so write failures show only in the debug
			/// log.
			/// </summary>
			public void SaveJSON(string filename, Dictionary<string, object> fileData)
			{
				string jsonString = Json.Serialize(fileData);
				SaveFileContentsToCache(filename, jsonString);
			}
		}
	}
}
