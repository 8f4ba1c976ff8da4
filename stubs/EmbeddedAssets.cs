// Stand-in for the code that the program hides from a reader and runs through EmbeddedAssets.
// It decodes and runs nothing: there is no asset, and every call answers with the empty value of
// the type its caller takes (false, null, 0), so that no check made through it passes.
using System.IO;

public static class EmbeddedAssets
{
    private static readonly Engine engine = new Engine();

    public static Engine GetEngine() => engine;

    public static Stream? OpenAsset() => null;

    public sealed class Engine
    {
        public EmptyAnswer gcu(Stream? asset, string name, object?[]? args) => EmptyAnswer.Value;

        public EmptyAnswer Invoke(Stream? asset, string name, object?[]? args) => EmptyAnswer.Value;

        public void fzj(Stream? asset, string name, object?[]? args)
        {
        }
    }

    /// <summary>No answer: converts to the empty value of whatever type the caller casts it to.</summary>
    public sealed class EmptyAnswer
    {
        public static readonly EmptyAnswer Value = new EmptyAnswer();

        public static explicit operator bool(EmptyAnswer answer) => false;

        public static explicit operator long(EmptyAnswer answer) => 0L;

        public static explicit operator string?(EmptyAnswer answer) => null;

        public static explicit operator byte[]?(EmptyAnswer answer) => null;
    }
}
