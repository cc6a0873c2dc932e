// Stand-in for Aspose.Imaging, written for this project from the way its code calls the library;
// it is not the vendor's library. The project only sets its licence and prints its version.
using System.Reflection;

namespace Aspose.Imaging
{
    /// <summary>The stand-in has no licensing: it reads no licence file and accepts none.</summary>
    public class License
    {
        public void SetLicense(string licenseName) { }
    }

    public static class BuildVersionInfo
    {
        /// <summary>The stand-in's own file version.</summary>
        public static string FileVersion => typeof(BuildVersionInfo).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
    }
}
