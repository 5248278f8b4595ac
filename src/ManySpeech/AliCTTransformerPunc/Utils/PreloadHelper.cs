/*
 * Loads configuration, JSON data and token lists from either embedded resources or files. Each
 * reader uses the same routing: a non-empty name with no '/' or '\' is looked up as a manifest
 * resource of this assembly and throws FileNotFoundException if absent. Otherwise the value is
 * treated as a file path. Readers other than ReadTokens return a default result when that file
 * does not exist, while ReadTokens lets the file API throw.
 */
using System.Text.Json;
using ManySpeech.AliCTTransformerPunc.Model;

namespace ManySpeech.AliCTTransformerPunc.Utils;
public class PreloadHelper
{
    public static T? ReadYaml<T>(string yamlFilePath)
    {
        T? conf = default(T);
        if (!string.IsNullOrEmpty(yamlFilePath) && yamlFilePath.IndexOf("/") < 0 && yamlFilePath.IndexOf("\\") < 0)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream(yamlFilePath)
                ?? throw new FileNotFoundException($"Embedded resource '{yamlFilePath}' not found.");
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    reader.Close();
                }
            }
        }
        else if (File.Exists(yamlFilePath))
        {
            using (StreamReader reader = File.OpenText(yamlFilePath))
            {
                reader.Close();
            }
        }
        return conf;
    }

    public static T? ReadJson<T>(string jsonFilePath)
    {
        // Stays default(T) when neither branch runs. For example, "conf/missing.json" with a class
        // T returns null.
        T? conf = default(T);
        if (!string.IsNullOrEmpty(jsonFilePath) && jsonFilePath.IndexOf("/") < 0 && jsonFilePath.IndexOf("\\") < 0)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream(jsonFilePath)
                ?? throw new FileNotFoundException($"Embedded resource '{jsonFilePath}' not found.");
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    // Deserialises the whole text with default System.Text.Json options, which
                    // match property names case-sensitively.
                    conf = System.Text.Json.JsonSerializer.Deserialize<T>(reader.ReadToEnd());
                    reader.Close();
                }
            }
        }
        else if (File.Exists(jsonFilePath))
        {
            using (StreamReader reader = File.OpenText(jsonFilePath))
            {
                conf = System.Text.Json.JsonSerializer.Deserialize<T>(reader.ReadToEnd());
                reader.Close();
            }
        }
        return conf;
    }

    public static ConfEntity ReadJson(string jsonFilePath)
    {
        // Pre-created so that a missing file returns an empty ConfEntity instead of null. A JSON
        // text of null would still replace it with null below.
        ConfEntity conf = new ConfEntity();
        var options = new JsonSerializerOptions()
        {
            WriteIndented = true
        };
        if (!string.IsNullOrEmpty(jsonFilePath) && jsonFilePath.IndexOf("/") < 0 && jsonFilePath.IndexOf("\\") < 0)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream(jsonFilePath)
                ?? throw new FileNotFoundException($"Embedded resource '{jsonFilePath}' not found.");
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    string str = reader.ReadToEnd();
                    conf = System.Text.Json.JsonSerializer.Deserialize<ConfEntity>(str, options);
                    reader.Close();
                }
            }
        }
        else if (File.Exists(jsonFilePath))
        {
            using (StreamReader reader = File.OpenText(jsonFilePath))
            {
                string str = reader.ReadToEnd();
                conf = System.Text.Json.JsonSerializer.Deserialize<ConfEntity>(str, options);
                reader.Close();
            }
        }
        return conf;
    }

    public static string[] ReadTokens(string tokensFilePath)
    {
        string[] tokens = null;
        // The else branch has no existence check, so a missing file throws FileNotFoundException.
        // A null path throws ArgumentNullException and an empty one throws ArgumentException, all
        // from ReadAllLines.
        if (!string.IsNullOrEmpty(tokensFilePath) && tokensFilePath.IndexOf("/") < 0 && tokensFilePath.IndexOf("\\") < 0)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream(tokensFilePath)
                ?? throw new FileNotFoundException($"Embedded resource '{tokensFilePath}' not found.");
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    // Read line by line as ReadAllLines reads a file: "a\r\nb\n" gives ["a","b"].
                    var lines = new List<string>();
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lines.Add(line);
                    }
                    tokens = lines.ToArray();
                }
            }
        }
        else
            tokens = File.ReadAllLines(tokensFilePath);
        return tokens;
    }
}
