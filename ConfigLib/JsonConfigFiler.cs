/*
 * Handles JSON settings as raw text: loading returns the file unchanged, and writing re-parses the
 * text and stores it indented as UTF-8.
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
            var parsed = JsonConvert.DeserializeObject(json);
            string serialized = JsonConvert.SerializeObject(parsed, Formatting.Indented);
            byte[] bytes = Encoding.UTF8.GetBytes(serialized);
            stream.Write(bytes, 0, bytes.Length);
            if (closeOutput)
                stream.Close();
        }

        public string LoadFrom(string filename)
        {
            return File.ReadAllText(filename);
        }
    }
}
