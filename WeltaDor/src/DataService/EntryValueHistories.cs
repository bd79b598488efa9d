/*
 * Keeps, per entry name, a list of values entered before, newest first and without duplicates, and
 * persists it in an append-only log under the AppData folder. A single shared instance is created
 * in the static constructor and reached through the static UpdateRecord, ClearRecord and Histories
 * members. The log has one line per event: a name, a space and a value to move to the front, or a
 * backspace character followed by a name to clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace WeltaDor.DataService
{
	public class EntryValueHistories : IReadOnlyDictionary<string, IEnumerable<string>>
	{
		static EntryValueHistories staticHistories;
		static EntryValueHistories()
		{
			staticHistories = new EntryValueHistories(Environment.GetEnvironmentVariable("AppData") + "\\PlexArrayHT\\EditHistory.txt");
		}
		public static bool UpdateRecord(string codeName, string value)
		{
			return staticHistories.UpdateEntryRecord(codeName, value);
		}
		public static bool ClearRecord(string codeName)
		{
			return staticHistories.ClearEntryRecords(codeName);
		}
		public static IReadOnlyDictionary<string, IEnumerable<string>> Histories => staticHistories;
		private Dictionary<string, LinkedList<string>> editHistories = new Dictionary<string, LinkedList<string>>();
		private string FileAppedURL;
		private EntryValueHistories(string url)
		{
			FileAppedURL = url;
			try
			{
				if (!File.Exists(FileAppedURL))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(FileAppedURL));
					using (var fileStream = File.Create(FileAppedURL))
					{
					}
				}
				// Replays the log in order, then rewrites it compacted. Each list is written
				// oldest first so that replaying AddFirst restores newest-first order; e.g. list
				// c, b, a is written a, b, c.
				foreach (var line in File.ReadAllLines(FileAppedURL))
				{
					if (line[0] == (char)0x8)
					{
						var code = line.Substring(1);
						this[code].Clear();
					}
					else
					{
						// The first space splits name from value, so names must not contain spaces
						// while values may.
						var index = line.IndexOf(' ');
						var codeName = line.Substring(0, index);
						var value = line.Substring(index + 1);
						var record = this[codeName];
						record.Remove(value);
						record.AddFirst(value);
					}
				}
				var newHistories = editHistories.SelectMany(kvp =>
				{
					return kvp.Value.Reverse().Select(s => kvp.Key + " " + s);
				}).ToArray();
				File.WriteAllLines(FileAppedURL, newHistories);
			}
			catch (Exception)
			{
				if (Debugger.IsAttached) Debugger.Break();
			}
			lock (this)
			{
				var datas = new string[] { };
				try
				{
					datas = File.ReadAllLines(url);
				}
				catch (Exception)
				{
					if (Debugger.IsAttached) Debugger.Break();
				}
			}
		}
		public bool ClearEntryRecords(string codeName)
		{
			this[codeName].Clear();
			return FileUpdateLines("\u0008" + codeName);
		}
		/// <summary>
		/// The in-memory list changes even when the append fails; the return value only reports the
		/// file write.
		/// </summary>
		public bool UpdateEntryRecord(string codeName, string value)
		{
			var record = this[codeName];
			record.Remove(value);
			record.AddFirst(value);
			// The log holds one event per line, so a value with a line break stays in memory only.
			if (value.IndexOfAny(new[] { '\r', '\n' }) >= 0) return false;
			return FileUpdateLines(codeName + " " + value);
		}
		private bool FileUpdateLines(params string[] lines)
		{
			try
			{
				File.AppendAllLines(FileAppedURL, lines, Encoding.UTF8);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public IEnumerable<string> Keys => editHistories.Keys;

		public IEnumerable<IEnumerable<string>> Values => editHistories.Values;

		public int Count => editHistories.Count;

		IEnumerable<string> IReadOnlyDictionary<string, IEnumerable<string>>.this[string key] => this[key];

		/// <summary>
		/// A missing key gets a new empty list, so lookups through the interface indexer or
		/// TryGetValue add the key and always succeed.
		/// </summary>
		private LinkedList<string> this[string key]
		{
			get
			{
				if (editHistories.TryGetValue(key, out var record))
				{
					return record;
				}
				else
				{
					var newRecord = new LinkedList<string>();
					editHistories.Add(key, newRecord);
					return newRecord;
				}
			}
		}


		public bool ContainsKey(string key)
		{
			return editHistories.ContainsKey(key);
		}

		public bool TryGetValue(string key, out IEnumerable<string> value)
		{
			value = this[key];
			return true;
		}

		public IEnumerator<KeyValuePair<string, IEnumerable<string>>> GetEnumerator()
		{
			foreach (var kv in editHistories)
			{
				yield return new KeyValuePair<string, IEnumerable<string>>(kv.Key, kv.Value);
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

}
