/*
 * Stores a value as base64-encoded UTF-8 JSON in a file under a base directory, and loads it back.
 * Both methods use the same indented serializer options, so a file written by
 * Write__to__relative_path can be read by Read__from__relative_path for the same T. A missing file
 * or a JSON null loads as a fresh new T().
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace Calvetor.Shared.Chat.Configuration
{
	public static class Base64_json_file
	{
		private static readonly JsonSerializerOptions Json_options = new()
		{
			WriteIndented = true
		};

		public static T Read__from__relative_path<T>(string The_base_directory, string The_relative_path) where T : new() // base directory, relative path
		{
			string Full_path = Path.Combine(The_base_directory, The_relative_path);

			// A missing file is not an error; the caller gets a default instance.
			if (!File.Exists(Full_path))
			{
				return new T();
			}

			string Encoded_content = File.ReadAllText(Full_path, Encoding.UTF8);
			// Convert.FromBase64String throws FormatException if the file holds text that is not
			// valid base64.
			string Json_content = Encoding.UTF8.GetString(Convert.FromBase64String(Encoded_content));

			T? Result = JsonSerializer.Deserialize<T>(Json_content, Json_options);
			// The JSON literal null deserializes to null, so it also falls back to new T().
			return Result ?? new T();
		}

		public static void Write__to__relative_path<T>(string The_base_directory, string The_relative_path, T The_value) // base directory, relative path, base64-encoded JSON data
		{
			string Full_path = Path.Combine(The_base_directory, The_relative_path);

			string? Directory_path = Path.GetDirectoryName(Full_path);
			// Creates any missing parent folders so that WriteAllText does not fail.
			if (!string.IsNullOrWhiteSpace(Directory_path))
			{
				Directory.CreateDirectory(Directory_path);
			}

			string Json_content = JsonSerializer.Serialize(The_value, Json_options);
			string Encoded_content = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json_content));

			File.WriteAllText(Full_path, Encoded_content, Encoding.UTF8);
		}
	}
}
