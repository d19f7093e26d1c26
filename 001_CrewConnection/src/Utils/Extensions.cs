using System;
using System.IO;
using System.Threading.Tasks;

namespace CrewConnection.Utils
{
    public static class Extensions
    {
        /// <summary>Reads a file embedded in the shared assembly, by its file name.</summary>
        public static async Task<string> ReadFileAsync(string name)
        {
            var assembly = typeof(Extensions).Assembly;
            using (var stream = assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                    throw new FileNotFoundException("No embedded file " + name, name);
                using (var reader = new StreamReader(stream))
                    return await reader.ReadToEndAsync().ConfigureAwait(false);
            }
        }

        /// <summary>The task's result, or a TimeoutException once the time has passed.</summary>
        public static async Task<T> WithTimeout<T>(this Task<T> task, int milliseconds)
        {
            if (await Task.WhenAny(task, Task.Delay(milliseconds)) != task)
                throw new TimeoutException();
            return await task;
        }
    }
}
