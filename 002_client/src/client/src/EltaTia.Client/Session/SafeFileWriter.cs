using System;
using System.IO;
using System.Threading;

namespace EltaTia.Client.Session
{
    /// <summary>
    ///     Writes text to a file so that nobody ever reads it half done. The text goes to a second file first and is then moved
    ///     over the real one; replacing the real file directly would leave it cut off whenever the writer — or the rest of the
    ///     computer — stops in between. If another program does not let go of the file, the next try follows a moment later,
    ///     because saves and shared folders cause such refusals now and then.
    /// </summary>
    public static class SafeFileWriter
    {
        /// <summary>How often the file is tried at all.</summary>
        public const int Attempts = 3;

        /// <summary>How long to wait after each failed try.</summary>
        public const int RetryDelayMs = 15;

        public static void Write(string path, string text) => Write(path, text, Swap, Thread.Sleep);

        /// <summary>
        ///     <paramref name="swap" /> carries the text from the second file over the real one, and <paramref name="sleep" />
        ///     waits; both have their own parameters, so the test does not wait and can force a refusal.
        /// </summary>
        public static void Write(string path, string text, Action<string, string> swap, Action<int> sleep)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (swap == null) throw new ArgumentNullException(nameof(swap));
            var tmp = path + ".tmp";
            for (var attempt = 1; ; attempt++)
                try
                {
                    File.WriteAllText(tmp, text ?? "");
                    swap(tmp, path);
                    return;
                }
                // Another program has not let go of the file yet.
                catch (IOException) when (attempt < Attempts)
                {
                    sleep?.Invoke(RetryDelayMs * attempt);
                }
        }

        /// <summary>Writes the second file over the real one: `File.Replace` when there is an old one, otherwise a plain move.</summary>
        public static void Swap(string tmp, string path)
        {
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}
