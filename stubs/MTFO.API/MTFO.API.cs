// Stand-in for MTFO.API (level mod): the custom content path, from a setting the host sets.
namespace MTFO.API
{
    public static class MTFOPathAPI
    {
        /// <summary>The custom content folder ("" or null when there is none); the host sets it.</summary>
        public static string CustomPath { get; set; } = "";
        public static bool HasCustomPath => !string.IsNullOrEmpty(CustomPath);
    }
}
