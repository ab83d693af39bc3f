// Stand-in for the Rhino host's RhinoCommon API (not served as a package): the archive a plug-in writes
// its document data to and reads it back from. Held in memory; the host saves it as JSON text
// (BinaryArchiveWriter.ToJson) and reads it back with new BinaryArchiveReader(json).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Collections;

namespace Rhino.FileIO
{
    public class FileWriteOptions
    {
        public FileWriteOptions() { }
    }

    public class FileReadOptions
    {
        public FileReadOptions() { }
    }

    public class BinaryArchiveWriter
    {
        readonly JArray _written = new JArray();

        /// <summary>Host: an empty archive to hand to a plug-in.</summary>
        public BinaryArchiveWriter() { }

        public void WriteDictionary(ArchivableDictionary dictionary)
        {
            if (dictionary == null) throw new ArgumentNullException(nameof(dictionary));
            _written.Add(new JObject { ["dictionary"] = dictionary.ToJson() });
        }

        /// <summary>Host: everything written so far, as JSON text.</summary>
        public string ToJson() => _written.ToString(Formatting.None);
    }

    public class BinaryArchiveReader
    {
        readonly JArray _items;
        int _next;

        /// <summary>Host: an archive holding what a <see cref="BinaryArchiveWriter"/> wrote (its <c>ToJson()</c>).</summary>
        public BinaryArchiveReader(string json)
        {
            _items = JArray.Parse(json ?? "[]");
        }

        /// <summary>Reads the next item, which must be a dictionary.</summary>
        public ArchivableDictionary ReadDictionary()
        {
            if (_next >= _items.Count) throw new System.IO.EndOfStreamException("Nothing more to read in the archive.");
            var item = (JObject)_items[_next++];
            if (item["dictionary"] is not JArray array) throw new FormatException("The next item in the archive is not a dictionary.");
            return ArchivableDictionary.FromJson(array);
        }
    }
}
