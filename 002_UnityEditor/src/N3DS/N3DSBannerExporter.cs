using System.IO;

namespace UnityEditor.N3DS
{
    internal static class N3DSBannerExporter
    {
        const string StagingBanner = "Temp/StagingArea/Banner";

        /// <summary>
        /// Stages the project's banner sources (Assets/3dsBanner, with its Model folder) for the
        /// banner model converter. Nothing is staged, and false is returned, when the project has
        /// no banner sources or ships a ready .bnr.
        /// </summary>
        public static bool TryExport()
        {
            string source = PostProcessN3DS.BannerDirName;
            if (!Directory.Exists(Path.Combine(source, "Model")) || PostProcessN3DS.TryGetUserBNR() != null)
                return false;

            FileUtil.DeleteFileOrDirectory(StagingBanner);
            Directory.CreateDirectory(Path.GetDirectoryName(StagingBanner));
            FileUtil.CopyFileOrDirectory(source, StagingBanner);
            return true;
        }
    }
}
