/*
 * Stores a space's id, name, description and version as JSON in a SpaceInfo.txt file inside the
 * space's folder. Saving and loading use two differently set-up serializers, and loading gives
 * null when the folder has no such file.
 */
using System;
using System.IO;
using Flashback.Common;
using Newtonsoft.Json;
using NLog;

namespace Flashback.Application
{
	[Serializable]
	public class SpaceInfo
	{
        /// <summary>
        /// Writes indented JSON with reference ids and the type name of every object, shortened
        /// through ShortTypeBinder.
        /// </summary>
        private static readonly JsonSerializer serializer = new JsonSerializer
        {
            PreserveReferencesHandling = PreserveReferencesHandling.All,
            TypeNameHandling = TypeNameHandling.All,
            Formatting = Formatting.Indented,
            Binder = ShortTypeBinder.Instance,
        };

        /// <summary>
        /// Reading turns type-name handling off, so the object type comes from the requested
        /// generic type and not from type names written into the file.
        /// </summary>
        private static readonly JsonSerializer reader = new JsonSerializer
        {
            PreserveReferencesHandling = PreserveReferencesHandling.All,
            TypeNameHandling = TypeNameHandling.None,
            Formatting = Formatting.Indented,
        };

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public int Version { get; set; }

        public static SpaceInfo LoadFromFolder(string path)
        {
            var filePath = Path.Combine(path, "SpaceInfo.txt");

            if (File.Exists(filePath))
            {
                return reader.DeserializeFromFile<SpaceInfo>(filePath);
            }

            // Null means the folder has no SpaceInfo.txt, so callers must check for it before
            // using the result.
            return null;
        }

        public void SaveToFolder(string path)
        {
            var filePath = Path.Combine(path, "SpaceInfo.txt");
            // Overwrites any SpaceInfo.txt already in the folder; the folder is not created here.
            serializer.SerializeToFile(filePath, this);
        }
	}
}
