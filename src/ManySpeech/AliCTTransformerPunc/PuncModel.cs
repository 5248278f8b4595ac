/*
 * Builds an ONNX Runtime inference session for a punctuation model when the object is constructed
 * and exposes it through ModelSession. initModel treats a path with no '/' or '\' as the name of a
 * resource embedded in this assembly and loads its bytes. Any other path is opened as a file.
 * Every session uses fatal-only logging, the CPU execution provider, full graph optimisation and
 * memory patterns.
 */
using System.Text.Json;
using ManySpeech.AliCTTransformerPunc.Model;
using ManySpeech.AliCTTransformerPunc.Utils;
using Microsoft.ML.OnnxRuntime;

namespace ManySpeech.AliCTTransformerPunc;

internal class PuncModel
{
    public PuncModel(string modelFilePath, int threadsNum = 2)
    {
        _modelSession = initModel(modelFilePath, threadsNum);
    }

    /// <summary>
    /// ModelSession
    /// </summary>
    public InferenceSession ModelSession
    {
        get => _modelSession;
        set => _modelSession = value;
    }

    /// <summary>
    /// InferenceSession
    /// </summary>
    private InferenceSession _modelSession;

    /// <summary>
    /// 初始化模型
    /// </summary>
    public InferenceSession initModel(string modelFilePath, int threadsNum = 2)
    {
        // A missing file path returns null instead of throwing, so the constructor leaves
        // ModelSession null. A bare name (no '/' or '\') goes on to the embedded-resource branch
        // below.
        if (string.IsNullOrEmpty(modelFilePath) || (!File.Exists(modelFilePath) && (modelFilePath.IndexOf("/") >= 0 || modelFilePath.IndexOf("\\") >= 0)))
            return null;

        SessionOptions sessionOptions = new SessionOptions();
        sessionOptions.LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_FATAL;
        sessionOptions.AppendExecutionProvider_CPU(0);

        // A threadsNum of 0 or less falls back to the processor count, so passing 0 on an 8-core
        // machine gives 8 inter-op threads. Only inter-op threading is set here.
        if (threadsNum > 0)
        {
            sessionOptions.InterOpNumThreads = threadsNum;
        }
        else
        {
            sessionOptions.InterOpNumThreads = System.Environment.ProcessorCount;
        }
        sessionOptions.EnableMemoryPattern = true;
        sessionOptions.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;

        InferenceSession modelSession = null;
        try
        {

            if (!string.IsNullOrEmpty(modelFilePath) && modelFilePath.IndexOf("/") < 0 && modelFilePath.IndexOf("\\") < 0)
            {
                byte[] model_bytes = ReadEmbeddedResourceAsBytes(modelFilePath);
                {
                    modelSession = new InferenceSession(model_bytes, sessionOptions);
                }
            }
            else
            {
                modelSession = new InferenceSession(modelFilePath, sessionOptions);
            }
        }
        catch (OutOfMemoryException)
        {
            // After an OutOfMemoryException, memory is reclaimed and the code waits 100 ms, then
            // retries once by opening modelFilePath as a file. A second exception propagates to
            // the caller.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Thread.Sleep(100);
            modelSession = new InferenceSession(modelFilePath, sessionOptions);
        }
        return modelSession;
    }

    static byte[] ReadEmbeddedResourceAsBytes(string resourceName)
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new FileNotFoundException($"Embedded resource '{resourceName}' not found.");

        // The buffer is sized to the full resource length, and ReadExactly throws
        // EndOfStreamException if fewer bytes arrive.
        byte[] buffer = new byte[stream.Length];
        stream.ReadExactly(buffer, 0, buffer.Length);

        stream.Seek(0, SeekOrigin.Begin);
        stream.Close();
        stream.Dispose();
        return buffer;
    }
}
