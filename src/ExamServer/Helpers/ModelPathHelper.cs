/*
 * Every path is combined from _workspacePath, so SetWorkspacePath must run before
 * EnsureModelDirectories or the getters; until then it is empty and paths come out relative to the
 * current directory, such as models/AliCTTransformerPunc/model.onnx.
 */
namespace IXRARIX.ExamServer.Helpers
{
    using System.IO;

    /// <summary>
    /// Model folders under the workspace: models/SenseVoice and models/AliCTTransformerPunc
    /// (model.onnx, config.json, tokens.txt).
    /// </summary>
    public static class ModelPathHelper
    {
        private static string _workspacePath = string.Empty;

        public static void SetWorkspacePath(string workspacePath)
        {
            _workspacePath = workspacePath;
        }

        public static void EnsureModelDirectories()
        {
            // CreateDirectory also makes missing parent folders and does nothing for folders that
            // already exist, so calling this again is harmless.
            Directory.CreateDirectory(Path.Combine(_workspacePath, "models", "SenseVoice"));
            Directory.CreateDirectory(GetAliCTTransformerPuncFolder());
        }

        public static string GetAliCTTransformerPuncModelPath() => Path.Combine(GetAliCTTransformerPuncFolder(), "model.onnx");

        public static string GetAliCTTransformerPuncConfigPath() => Path.Combine(GetAliCTTransformerPuncFolder(), "config.json");

        public static string GetAliCTTransformerPuncTokensPath() => Path.Combine(GetAliCTTransformerPuncFolder(), "tokens.txt");

        private static string GetAliCTTransformerPuncFolder() => Path.Combine(_workspacePath, "models", "AliCTTransformerPunc");
    }
}
