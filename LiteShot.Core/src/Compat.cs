/*
 * net48 lacks a few APIs the library was written against. They are supplied here as static
 * extension members (C# 14 extension blocks) and an internal MathF, so the call sites stay as
 * written.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace LiteShot.Core;

/// <summary>
/// Each method computes in double through Math and casts the result back to float. Round uses
/// Math.Round's default midpoint rule, which rounds halves to the even neighbour, so Round(2.5f)
/// gives 2 and Round(3.5f) gives 4.
/// </summary>
internal static class MathF
{
    public const float PI = (float)Math.PI;
    public static float Abs(float x) => Math.Abs(x);
    public static float Ceiling(float x) => (float)Math.Ceiling(x);
    public static float Floor(float x) => (float)Math.Floor(x);
    public static float Round(float x) => (float)Math.Round(x);
    public static float Sqrt(float x) => (float)Math.Sqrt(x);
    public static float Exp(float x) => (float)Math.Exp(x);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
}

internal static class CryptographicOperations
{
    /// <summary>
    /// These flags stop the JIT from inlining or optimizing this method, so the call and its Clear
    /// stay in place even when the buffer is never read again.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public static void ZeroMemory(Span<byte> buffer) => buffer.Clear();
}

internal static class Compat
{
    extension(Math)
    {
        // A value below min returns min and one above max returns max. For example, Clamp(15, 0,
        // 10) gives 10 and Clamp(-3, 0, 10) gives 0.
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }

    extension(RandomNumberGenerator)
    {
        // The net48 generator fills only arrays, so the bytes are made in a temporary array,
        // copied into the span, and then cleared. Each call creates and disposes its own
        // generator.
        public static void Fill(Span<byte> data)
        {
            var bytes = new byte[data.Length];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            bytes.CopyTo(data);
            bytes.AsSpan().Clear();
        }

        // A count of zero gives an empty array. A negative count throws when the array is
        // allocated.
        public static byte[] GetBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }
    }

    extension(SHA256)
    {
        // A new SHA256 instance is created and disposed on every call. The result is always a
        // 32-byte digest.
        public static byte[] HashData(byte[] source)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(source);
        }
    }

    extension(Aes aes)
    {
        // This sets Mode and Padding on the caller's Aes object, and they stay set after the call
        // returns. The whole input is encrypted in one final-block call. With PaddingMode.None,
        // the input length must be a multiple of the 16-byte block size, or the transform throws.
        public byte[] EncryptEcb(byte[] plaintext, PaddingMode padding)
        {
            aes.Mode = CipherMode.ECB;
            aes.Padding = padding;
            using var encryptor = aes.CreateEncryptor();
            return encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);
        }
    }
}
