/*
 * Carries update-check data: current version, release date, changelog, with available version and
 * download URL untyped.
 */
using System;

namespace GallaVia
{
    internal class UpdateInfoLocal
    {
        public string CurrentVersion { get; set; }
        public object AvailableVersion { get; set; }
        public DateTime? ReleasedOn { get; set; }
        public string[] Changelog { get; set; }
        public object DownloadUrl { get; set; }
    }
}
