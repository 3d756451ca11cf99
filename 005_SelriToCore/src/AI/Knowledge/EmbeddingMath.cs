using System.Buffers.Binary;

namespace SelriTo.Core.AI.Knowledge;

/// <summary>Vector helpers: cosine similarity and the stored byte form of an embedding.</summary>
public static class EmbeddingMath
{
    /// <summary>Cosine similarity in [-1, 1]; 0 for vectors of different length or zero length.</summary>
    public static double Cosine(float[] a, float[] b)
    {
        if (a is null || b is null || a.Length == 0 || a.Length != b.Length) return 0;
        double dot = 0, na = 0, nb = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += (double)a[i] * b[i];
            na += (double)a[i] * a[i];
            nb += (double)b[i] * b[i];
        }
        return na == 0 || nb == 0 ? 0 : dot / (Math.Sqrt(na) * Math.Sqrt(nb));
    }

    /// <summary>The vector as little-endian float32 bytes (KnowledgeChunk.Embedding).</summary>
    public static byte[] ToBytes(float[] vector)
    {
        var bytes = new byte[vector.Length * sizeof(float)];
        for (var i = 0; i < vector.Length; i++)
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * sizeof(float)), vector[i]);
        return bytes;
    }

    /// <summary>The vector stored by <see cref="ToBytes"/>; null for no bytes or a length that is not whole floats.</summary>
    public static float[]? FromBytes(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0 || bytes.Length % sizeof(float) != 0) return null;
        var vector = new float[bytes.Length / sizeof(float)];
        for (var i = 0; i < vector.Length; i++)
            vector[i] = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * sizeof(float)));
        return vector;
    }
}
