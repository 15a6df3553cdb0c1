/*
 * Classifies frames of 512 16-bit PCM samples as speech or not and gives a level from 0 to 1. If
 * the ONNX model file exists, each frame runs through it with a recurrent state and 64 context
 * samples that carry over between calls, so frames of one stream must arrive in order. Without the
 * file, an RMS threshold decides.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace LantaRia.Desktop;

sealed class VoiceActivity : IDisposable
{
    readonly InferenceSession? model;
    float[] state = new float[256];
    readonly float[] context = new float[64];
    public VoiceActivity()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "models", "silero_vad.onnx");
        if (File.Exists(path)) using (var options = new SessionOptions { InterOpNumThreads = 1, IntraOpNumThreads = 1 }) model = new(path, options);
    }

    public (bool Detected, double Level) Detect(byte[] pcm)
    {
        double sum = 0;
        // The model input is the 64 carried samples followed by the 512 new ones, so pcm needs at
        // least 1024 bytes.
        var input = new float[576];
        Array.Copy(context, input, 64);
        for (var i = 0; i < 512; i++)
        {
            var value = BitConverter.ToInt16(pcm, i * 2) / 32768f;
            input[i + 64] = value;
            sum += value * value;
        }
        var rms = Math.Sqrt(sum / 512);
        // The level is rms×8 capped at 1, so rms 0.05 gives 0.4.
        if (model is null) return (rms >= 0.005, Math.Min(1, rms * 8));
        using var result = model.Run(
        [
            NamedOnnxValue.CreateFromTensor("input", new DenseTensor<float>(input, [1, 576])),
            NamedOnnxValue.CreateFromTensor("state", new DenseTensor<float>(state, [2, 1, 128])),
            NamedOnnxValue.CreateFromTensor("sr", new DenseTensor<long>(new long[] { EncryptedSpool.SampleRate }, [])),
        ]);
        state = result.First(x => x.Name == "stateN").AsEnumerable<float>().ToArray();
        // The last 64 samples of this frame become the next call's context.
        Array.Copy(input, 512, context, 0, 64);
        return (result.First(x => x.Name == "output").AsEnumerable<float>().First() >= .5f, Math.Min(1, rms * 8));
    }
    public void Dispose() => model?.Dispose();
}
