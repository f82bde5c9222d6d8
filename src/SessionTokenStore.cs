using System;
using System.IO;

namespace WelmeVo {
	/// <summary>
	/// Keeps the session token between runs: one small file per store name in the user's
	/// application-data folder. A missing file means no saved session.
	/// </summary>
	internal static class SessionTokenStore {
		public static string Load(string storeName) {
			string path = StorePath(storeName);
			return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
		}

		public static void Save(string storeName, string token) {
			string path = StorePath(storeName);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, token);
		}

		public static void Clear(string storeName) {
			string path = StorePath(storeName);
			if (File.Exists(path)) {
				File.Delete(path);
			}
		}

		private static string StorePath(string storeName) {
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelmeVo", storeName + ".session");
		}
	}
}
