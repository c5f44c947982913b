using System;
using System.IO;

namespace TdmsLite.Service
{
    /// <summary>
    /// Provides logic that locates the Python runtime bundled with the application.
    /// If the Python executable is missing, throws FileNotFoundException and still shows the expected path.
    /// </summary>
    internal static class PythonRuntimeLocator
    {
        /// <summary>
        /// Checks the path of the Python executable bundled with the application and returns it as an absolute path on success.
        /// Uses PythonRuntime\python.exe under the directory pointed to by AppContext.BaseDirectory as the official path and
        /// does not look up the system PATH or the Microsoft Store version of Python as a substitute.
        /// </summary>
        /// <returns>The absolute path to the placed Python executable.</returns>
        /// <exception cref="FileNotFoundException">Thrown when the bundled Python executable cannot be found.</exception>
        public static string ResolvePythonExecutablePath()
        {
            // Built from AppContext.BaseDirectory, so the result does not depend on the current
            // working directory.
            var pythonExePath = Path.Combine(
                AppContext.BaseDirectory,
                "PythonRuntime",
                "python.exe");

            if (!File.Exists(pythonExePath))
            {
                // The message repeats the path on its own line so the user can see where the
                // runtime was expected.
                throw new FileNotFoundException(
                    "The bundled Python executable could not be found." + Environment.NewLine + pythonExePath,
                    pythonExePath);
            }

            return pythonExePath;
        }
    }
}
