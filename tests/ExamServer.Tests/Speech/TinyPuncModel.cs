/*
 * Writes a tiny punctuation model folder for the speech tests. Write puts the tokens into
 * tokens.txt in vocab order, matching the table rows, and the class names into config.json, then
 * encodes an ONNX ModelProto by hand. Int writes varint fields, Bytes and Str length-delimited
 * ones, and Msg concatenates fields. The only node is a Gather of a one-hot [vocab, classes]
 * table, so each token's highest logit is the class listed for it.
 */
using System.Text;
using System.Text.Json;

namespace ExamServer.Tests.Speech
{
    /// <summary>
    /// Writes a punctuation model folder (model.onnx, config.json, tokens.txt) with the
    /// CT-Transformer interface: int32 inputs [1,N] and text_lengths [1] in, float logits
    /// [1,N,classes] out. The graph is one Gather of a [vocab, classes] table by the token ids, so
    /// each token's class is the one given for it here. The ONNX protobuf is written by hand.
    /// </summary>
    public static class TinyPuncModel
    {
        /// <summary>
        /// Default class list; "_" at index 1 is the class the tests expect to add no mark.
        /// </summary>
        public static readonly string[] PuncList = { "<unk>", "_", "，", "。", "？", "、" };

        public static void Write(string folder, string[] puncList, params (string Token, string Punc)[] vocab)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "tokens.txt"), vocab.Select(v => v.Token));
            File.WriteAllText(Path.Combine(folder, "config.json"),
                JsonSerializer.Serialize(new { punc_list = puncList, model_conf = new { ignore_id = 0 } }));

            int classes = puncList.Length;
            var table = new float[vocab.Length * classes];
            for (int i = 0; i < vocab.Length; i++)
                table[i * classes + Array.IndexOf(puncList, vocab[i].Punc)] = 1f;
            var raw = new byte[table.Length * 4];
            Buffer.BlockCopy(table, 0, raw, 0, raw.Length);

            // TensorProto: dims (1) vocab and classes, data_type (2) 1 = float, name (8), and
            // raw_data (9) with the floats in memory order.
            byte[] emb = Msg(Int(1, vocab.Length), Int(1, classes), Int(2, 1), Str(8, "emb"), Bytes(9, raw));
            // NodeProto: inputs (1) emb and inputs, output (2) logits, op_type (4) Gather; axis 0
            // picks one table row per id, so [1,N] ids give [1,N,classes].
            byte[] node = Msg(Str(1, "emb"), Str(1, "inputs"), Str(2, "logits"), Str(4, "Gather"));
            byte[] graph = Msg(Bytes(1, node), Str(2, "punc"), Bytes(5, emb),
                Bytes(11, ValueInfo("inputs", 6, Dim(1), DimParam("N"))),
                Bytes(11, ValueInfo("text_lengths", 6, Dim(1))),
                Bytes(12, ValueInfo("logits", 1, Dim(1), DimParam("N"), Dim(classes))));
            // ModelProto: ir_version (1) 8, graph (7), and opset_import (8) with the default
            // domain at version 13.
            byte[] model = Msg(Int(1, 8), Bytes(7, graph), Bytes(8, Msg(Str(1, ""), Int(2, 13))));
            File.WriteAllBytes(Path.Combine(folder, "model.onnx"), model);
        }

        /// <summary>
        /// ValueInfoProto: name, then type, tensor_type, elem_type (6 = int32, 1 = float) and a
        /// shape with one Dimension per dim.
        /// </summary>
        private static byte[] ValueInfo(string name, int elemType, params byte[][] dims)
        {
            byte[] shape = Msg(dims.Select(d => Bytes(1, d)).ToArray());
            byte[] tensor = Msg(Int(1, elemType), Bytes(2, shape));
            return Msg(Str(1, name), Bytes(2, Msg(Bytes(1, tensor))));
        }

        private static byte[] Dim(long value) => Int(1, value);

        private static byte[] DimParam(string name) => Str(2, name);

        private static byte[] Msg(params byte[][] fields) => fields.SelectMany(f => f).ToArray();

        private static byte[] Int(int field, long value) => Varint((ulong)(field << 3)).Concat(Varint((ulong)value)).ToArray();

        private static byte[] Str(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));

        private static byte[] Bytes(int field, byte[] value) =>
            Varint((ulong)(field << 3 | 2)).Concat(Varint((ulong)value.Length)).Concat(value).ToArray();

        private static byte[] Varint(ulong value)
        {
            var bytes = new List<byte>();
            do
            {
                // Seven bits per byte, low bits first, high bit set while more follow: 300 becomes
                // 0xAC 0x02.
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                bytes.Add(value != 0 ? (byte)(b | 0x80) : b);
            } while (value != 0);
            return bytes.ToArray();
        }
    }
}
