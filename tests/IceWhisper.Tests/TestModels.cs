using Google.Protobuf;
using NAudio.Wave;
using Onnx;

namespace IceWhisper.Tests;

/// <summary>
/// Writes a small model set with the Parakeet TDT interface, plus the real Silero VAD model fetched
/// from npm by the test project. The encoder's first channel is the mean of the 128 normalized
/// log-mel bins; the joint emits "▁hel" on the first frame louder than the clip's average
/// (energy &gt; 0.3), then "lo" at once, then only blanks: any clip with sound and silence decodes to
/// "hello", a silent clip to nothing.
/// </summary>
public static class TestModels
{
    public static readonly string[] Vocabulary = ["<unk>", "▁hel", "lo", "▁world"];
    private const int Blank = 4, Width = 10; // 4 tokens + blank + 5 durations

    public static string SileroPath => Path.Combine(AppContext.BaseDirectory, "silero_vad_v5.onnx");
    public static string HelloWavPath => Path.Combine(AppContext.BaseDirectory, "Data", "hello.wav");

    public static string Write(string dir)
    {
        var projection = new float[1024 * 128];
        Array.Fill(projection, 1f / 128, 0, 128);
        Save(Path.Combine(dir, "encoder-parakeet-tdt-0.6b-v2.onnx"),
            [Node("MatMul", ["w", "audio_signal"], "outputs"), Node("Identity", ["length"], "encoded_lengths")],
            [Tensor("w", projection, 1024, 128)],
            [Value("audio_signal", 1, 1, 128, -1), Value("length", 7, 1)],
            [Value("outputs", 1, 1, 1024, -1), Value("encoded_lengths", 7, 1)]);

        // Row of the joint per target token (blank, hel, lo): what the next emission favours. The last
        // five columns score the durations 0..4.
        var joint = new float[1024 * Width];
        joint[1] = 10f;                                     // energy raises "▁hel"
        var byTarget = new float[(Blank + 1) * Width];
        Row(byTarget, Blank, hel: -3f, lo: -100f, duration: 1);
        Row(byTarget, 1, hel: -100f, lo: 100f, duration: 0);
        Row(byTarget, 2, hel: -100f, lo: -100f, duration: 1);
        Row(byTarget, 3, hel: -100f, lo: -100f, duration: 1);
        Row(byTarget, 0, hel: -100f, lo: -100f, duration: 1);
        Save(Path.Combine(dir, "decoder_joint-parakeet-tdt-0.6b-v2.onnx"),
            [
                Node("Transpose", ["encoder_outputs"], "t", new AttributeProto { Name = "perm", Type = AttributeProto.Types.AttributeType.Ints, Ints = { 0, 2, 1 } }),
                Node("MatMul", ["t", "joint"], "frame"),
                Node("Gather", ["by_target", "targets"], "prior"),
                Node("Add", ["frame", "prior"], "outputs"),
                Node("Identity", ["input_states_1"], "output_states_1"),
                Node("Identity", ["input_states_2"], "output_states_2"),
            ],
            [Tensor("joint", joint, 1024, Width), Tensor("by_target", byTarget, Blank + 1, Width)],
            [Value("encoder_outputs", 1, 1, 1024, -1), Value("targets", 6, 1, 1), Value("target_length", 6, 1),
             Value("input_states_1", 1, 2, 1, 640), Value("input_states_2", 1, 2, 1, 640)],
            [Value("outputs", 1, 1, -1, Width), Value("output_states_1", 1, 2, 1, 640), Value("output_states_2", 1, 2, 1, 640)]);

        File.WriteAllText(Path.Combine(dir, "parakeet_vocab_1024.json"), System.Text.Json.JsonSerializer.Serialize(Vocabulary));
        File.Copy(SileroPath, Path.Combine(dir, "silero_vad.onnx"), overwrite: true);
        return dir;
    }

    /// <summary>Silence, a 440 Hz tone, silence: the tone decodes to "hello".</summary>
    public static float[] Tone(double silenceSeconds = 0.5, double toneSeconds = 0.5)
    {
        int pad = (int)(16000 * silenceSeconds), tone = (int)(16000 * toneSeconds);
        var samples = new float[pad * 2 + tone];
        for (var i = 0; i < tone; i++)
        {
            samples[pad + i] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 16000);
        }

        return samples;
    }

    public static string WriteWav(string path, float[] samples)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(16000, 16, 1));
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    private static void Row(float[] table, int target, float hel, float lo, int duration)
    {
        table[target * Width + 1] = hel;
        table[target * Width + 2] = lo;
        table[target * Width + Blank] = 0f;
        for (var token = 0; token < Blank; token++)
        {
            if (token is not 1 and not 2)
            {
                table[target * Width + token] = -100f;
            }
        }

        table[target * Width + Blank + 1 + duration] = 5f;
    }

    private static NodeProto Node(string op, string[] inputs, string output, AttributeProto? attribute = null)
    {
        var node = new NodeProto { OpType = op, Name = output, Input = { inputs }, Output = { output } };
        if (attribute is not null)
        {
            node.Attribute.Add(attribute);
        }

        return node;
    }

    private static TensorProto Tensor(string name, float[] values, params long[] dims)
        => new() { Name = name, DataType = 1, Dims = { dims }, FloatData = { values } };

    /// <summary>A tensor input or output; -1 marks a dynamic dimension.</summary>
    private static ValueInfoProto Value(string name, int elementType, params long[] dims)
    {
        var shape = new TensorShapeProto();
        foreach (var dim in dims)
        {
            shape.Dim.Add(dim < 0 ? new TensorShapeProto.Types.Dimension { DimParam = "T" } : new TensorShapeProto.Types.Dimension { DimValue = dim });
        }

        return new ValueInfoProto { Name = name, Type = new TypeProto { TensorType = new TypeProto.Types.Tensor { ElemType = elementType, Shape = shape } } };
    }

    private static void Save(string path, NodeProto[] nodes, TensorProto[] weights, ValueInfoProto[] inputs, ValueInfoProto[] outputs)
    {
        var graph = new GraphProto { Name = "g", Node = { nodes }, Initializer = { weights }, Input = { inputs }, Output = { outputs } };
        var model = new ModelProto { IrVersion = 7, Graph = graph, OpsetImport = { new OperatorSetIdProto { Version = 13 } } };
        File.WriteAllBytes(path, model.ToByteArray());
    }
}
