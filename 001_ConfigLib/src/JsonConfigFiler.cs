/*
 * Handles JSON settings as raw text: loading returns the file unchanged, and writing re-parses the
 * text and stores it indented as ASCII.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace ConfigLib
{
    public class JsonConfigFiler
    {
        public void Write(string json, Stream stream, bool closeOutput = false)
        {
            var jot = JsonConvert.DeserializeObject(json);
            string serialized = JsonConvert.SerializeObject(jot, Formatting.Indented);
            // ASCII gives one byte per character, so the string length equals the byte count.
            stream.Write(Encoding.ASCII.GetBytes(serialized), 0, serialized.Length);
        }

        public string LoadFrom(string filename)
        {
            return File.ReadAllText(filename);
        }
    }
}
